/*
 * Delegate for VoIP error handlers receiving the error message arguments.
 */
namespace ZENTATRO.HitCall.Telephony
{
    public delegate void VoipErrorReceived(object sender, PhoneEventErrorArgs e);
}
