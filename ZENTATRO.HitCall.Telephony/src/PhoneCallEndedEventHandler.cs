/*
 * Delegate for handlers told a call ended, with its details.
 */
namespace ZENTATRO.HitCall.Telephony
{
    public delegate void PhoneCallEndedEventHandler(object sender, PhoneCallEndedEventArgs e);
}
