/*
 * Reasons a web request can fail, as reported for mapped exception statuses.
 */
namespace Obrotro.DeliveryServices.Clients.AuthManager
{
    public enum HttpFailureReason
    {
        Unknown,
        FailedToConnect,
        FailedToSecurelyConnect
    }
}
