/*
 * Delegate for handlers told of an audio failure, sender only.
 */
namespace ZENTATRO.HitCall.Telephony
{
    public delegate void AudioFailedEventHandler(object sender);
}
