/*
 * Tags a failed answer; each value matches one catch branch in Run.
 */
namespace Belsavan.WebAPI.Csharp
{
    public enum RequestFailureReason
    {
        Unknown = 0,
        Timeout = 1,
        InvalidResponseFormat = 2,
        NetworkFailure = 3
    }
}
