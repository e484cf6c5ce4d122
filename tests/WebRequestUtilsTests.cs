/*
 * Exercises WebRequestUtils and HttpWebResponseHolder against a live HttpListener on a loopback
 * port. Each test instance starts its own listener in the constructor and closes it in Dispose.
 * Send drives one round trip: it starts the client request, lets the server side accept and answer
 * it, and returns the client response along with the headers the server received.
 */
using System;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Obrotro.DeliveryServices.Clients.AuthManager.Tests
{
    public class WebRequestUtilsTests : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string url;

        public WebRequestUtilsTests()
        {
            // Binding port 0 lets the operating system pick a free loopback port, and the probe is
            // stopped so the HttpListener can claim that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            listener.Prefixes.Add(url);
            listener.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        private HttpWebResponse Send(WebRequest request, out NameValueCollection received)
        {
            // The request is started before GetContext because GetContext blocks until a request
            // arrives, so a synchronous GetResponse here would wait forever on the same thread.
            var response = request.GetResponseAsync();
            var context = listener.GetContext();
            received = context.Request.Headers;
            // Closing the server response sends the reply, which lets the client task finish so
            // that Result returns.
            context.Response.Close();
            return (HttpWebResponse)response.Result;
        }

        [Fact]
        public void HolderKeepsAtMostOneResponseOpen()
        {
            var first = Send(WebRequest.Create(url), out _);
            var second = Send(WebRequest.Create(url), out _);
            var holder = new HttpWebResponseHolder();
            holder.Set(first);
            // Setting the response the holder already has must not close it, as the next assert
            // checks.
            holder.Set(first);
            Assert.NotNull(first.Headers);
            // Replacing the held response closes the previous one, so reading its headers then
            // throws.
            holder.Set(second);
            Assert.Throws<ObjectDisposedException>(() => first.Headers);
            Assert.Same(second, holder.Get());
            // Dispose closes the response still held and leaves the holder empty.
            holder.Dispose();
            Assert.Throws<ObjectDisposedException>(() => second.Headers);
            Assert.Null(holder.Get());
        }

        [Theory]
        [InlineData(WebExceptionStatus.ConnectFailure, HttpFailureReason.FailedToConnect)]
        [InlineData(WebExceptionStatus.TrustFailure, HttpFailureReason.FailedToSecurelyConnect)]
        [InlineData(WebExceptionStatus.Timeout, HttpFailureReason.Unknown)]
        public void StatusMapsToReason(WebExceptionStatus status, HttpFailureReason reason)
        {
            // Statuses other than connect and trust failures, such as Timeout, fall back to
            // Unknown.
            Assert.Equal(reason, WebRequestUtils.WebExceptionStatusToHttpFailureReason(status));
        }

        [Fact]
        public void HeadersBecomeOneLinePerValue()
        {
            var headers = new WebHeaderCollection();
            headers.Add("Accept", "a");
            headers.Add("Accept", "b");
            headers.Add("X-Id", "7");
            // A header name that has several values gives one line per value, in the order they
            // were added, each written as name, colon, space, value.
            Assert.Equal(
                new[] { "Accept: a", "Accept: b", "X-Id: 7" },
                WebRequestUtils.WebHeaderCollectionToStringArray(headers)
            );
        }

        [Fact]
        public void AuthorizationHeadersReachTheServer()
        {
            var request = WebRequest.Create(url);
            WebRequestUtils.AddAuthorizationHeadersToWebRequest(request, new[] { "Authorization: Bearer t", "X-Key: k" });
            Send(request, out var received).Close();
            Assert.Equal("Bearer t", received["Authorization"]);
            Assert.Equal("k", received["X-Key"]);

            request = WebRequest.Create(url);
            // A null header list is accepted and adds nothing, so no Authorization header reaches
            // the server.
            WebRequestUtils.AddAuthorizationHeadersToWebRequest(request, null);
            Send(request, out received).Close();
            Assert.Null(received["Authorization"]);
        }
    }
}
