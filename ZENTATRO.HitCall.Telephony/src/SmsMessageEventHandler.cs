/*
 * Delegate for handlers receiving one SMS message in its event arguments.
 */
namespace ZENTATRO.HitCall.Telephony
{
    public delegate void SmsMessageEventHandler(object sender, SmsEventArgs e);
}
