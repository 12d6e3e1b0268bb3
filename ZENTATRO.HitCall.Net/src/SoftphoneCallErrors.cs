/*
 * Names one error code string, so callers compare against a shared constant.
 */
namespace ZENTATRO.HitCall.Net
{
    public static class SoftphoneCallErrors
    {
        public const string CALL_NOT_ENDED = "call_not_ended";
    }
}
