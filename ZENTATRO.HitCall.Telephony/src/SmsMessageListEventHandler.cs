/*
 * Delegate for handlers receiving a list of SMS messages at once.
 */
namespace ZENTATRO.HitCall.Telephony
{
    public delegate void SmsMessageListEventHandler(object sender, SmsListEventArgs e);
}
