/*
 * Delegate for handlers told to enable audio output, with arguments.
 */
namespace ZENTATRO.HitCall.Telephony
{
    public delegate void PhoneEnableAudioOutputHandler(object sender, PhoneEnableAudioOutputEventArgs e);
}
