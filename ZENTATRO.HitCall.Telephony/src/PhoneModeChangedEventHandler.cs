/*
 * Delegate for handlers told the phone mode changed, with mode arguments.
 */
namespace ZENTATRO.HitCall.Telephony
{
    public delegate void PhoneModeChangedEventHandler(object sender, PhoneModeEventArgs e);
}
