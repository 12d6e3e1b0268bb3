/*
 * Delegate for handlers told to disable audio output, with arguments.
 */
namespace ZENTATRO.HitCall.Telephony
{
    public delegate void PhoneDisableAudioOutputHandler(object sender, PhoneDisableAudioOutputEventArgs e);
}
