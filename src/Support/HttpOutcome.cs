/*
 * How the last request of a SOLNOTECHttp ended, as the callers sort answers: a success, a refusal
 * of the credentials, a "try later" (rate limit or server trouble), any other answer, or none.
 */
namespace SOLNOTEC.Support
{
    public enum HttpOutcome
    {
        // no request made yet
        None,
        // 2xx
        Ok,
        // 401, 403
        Refused,
        // 429, 5xx
        Later,
        // any other status
        Failed,
        // no answer came back (refused connection, timeout, closed client)
        NoAnswer
    }
}
