/*
 * Lists the reasons Run gives for an unsuccessful call.
 */
namespace Belsavan.HttpLibrary
{
    public enum RequestFailureReason
    {
        Unknown,
        Timeout,
        InvalidResponseFormat,
        NetworkFailure,
        HttpFailure,
        Cancelled
    }
}
