/*
 * Explicit codes grouped in hundreds: 1xx for continue and busy, 2xx for success, 4xx for request
 * errors and 5xx for server errors. Default is 0.
 */
namespace Normevex.Core.CommunicationDevice
{
    public enum PacketStatus
    {
        Default = 0,
        Continue = 100,
        ContinueResponse = 101,
        Busy = 102,
        OK = 200,
        Push = 201,
        ResetContent = 205,
        BadRequest = 400,
        Unauthorized = 401,
        Forbidden = 403,
        NotFound = 404,
        NotAcceptable = 406,
        OutOfOrderRequest = 407,
        RequestTimeout = 408,
        RequestEntityToLarge = 413,
        InternalServerError = 500,
        NotImplemented = 501,
        ServiceUnavailable = 503,
    }
}
