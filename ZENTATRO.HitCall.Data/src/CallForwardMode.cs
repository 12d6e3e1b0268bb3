 
/*
 * Maps call forwarding modes to numbers, with -1 meaning disabled; the upper-case names are
 * aliases of those same values.
 */
namespace ZENTATRO.HitCall.Data
{
    public enum CallForwardMode
    {
        Disabled = -1,
        All = 0,
        Busy = 1,
        NoReply = 2,
        NotReachable = 3,
        // the names the settings window uses
        OFF = Disabled,
        ALWAYS = All,
        NO_ANSWER = NoReply,
        UNREACHABLE = NotReachable
    }
}
