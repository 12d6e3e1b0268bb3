/*
 * Delegate for handlers told of an incoming call and its number.
 */
namespace ZENTATRO.HitCall.Telephony
{
    public delegate void PhoneIncomingCallEventHandler(object sender, PhoneIncomingCallEventArgs e);
}
