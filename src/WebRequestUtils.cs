/*
 * Wraps an HttpWebResponse so it is closed when replaced or disposed, and offers static helpers
 * for HTTP requests. The helpers map a WebException status to a failure reason, flatten response
 * headers into "Key: value" strings, and add such header lines to a request. The holder keeps at
 * most one response open at a time.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace Obrotro.DeliveryServices.Clients.AuthManager
{
    public class HttpWebResponseHolder : IDisposable
    {
        private HttpWebResponse? response;

        public void Set(HttpWebResponse response)
        {
            // Setting the same instance again does nothing; without this check, Clear would close
            // the response that is about to be stored.
            if (this.response != response)
            {
                Clear();
                this.response = response;
            }
        }

        public HttpWebResponse? Get()
        {
            return this.response;
        }

        public void Dispose()
        {
            Clear();
        }

        private void Clear()
        {
            if (this.response != null)
            {
                this.response.Close();
                this.response = null;
            }
        }
    }

    public class WebRequestUtils
    {
        public static HttpFailureReason WebExceptionStatusToHttpFailureReason(WebExceptionStatus status)
        {
            switch (status)
            {
                case WebExceptionStatus.NameResolutionFailure:
                case WebExceptionStatus.ConnectFailure:
                    return HttpFailureReason.FailedToConnect;

                case WebExceptionStatus.TrustFailure:
                case WebExceptionStatus.SecureChannelFailure:
                    return HttpFailureReason.FailedToSecurelyConnect;
            }
            // Any other status, such as Timeout or ProtocolError, falls through to Unknown.
            return HttpFailureReason.Unknown;
        }

        public static string[] WebHeaderCollectionToStringArray(WebHeaderCollection headersCollection)
        {
            var result = new List<string>();

            foreach (string key in headersCollection.Keys)
            {
                // A null from GetValues becomes an empty array, so that key adds no lines; a key
                // with two values adds two entries.
                var values = headersCollection.GetValues(key) ?? Array.Empty<string>();
                foreach (string value in values)
                {
                    result.Add($"{key}: {value}");
                }
            }

            return result.ToArray();
        }

        public static void AddAuthorizationHeadersToWebRequest(
            WebRequest webRequest,
            string[] authorizationHeaders
        )
        {
            // A null array adds no headers.
            if (authorizationHeaders != null)
            {
                foreach (string h in authorizationHeaders)
                {
                    // Add(string) takes a whole "Name: value" line, the same format
                    // WebHeaderCollectionToStringArray produces.
                    webRequest.Headers.Add(h);
                }
            }
        }
    }
}
