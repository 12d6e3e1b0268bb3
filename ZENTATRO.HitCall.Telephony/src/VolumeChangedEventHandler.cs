/*
 * Delegate for handlers receiving NAudio volume notification data.
 */
using NAudio.CoreAudioApi;

namespace ZENTATRO.HitCall.Telephony
{
    public delegate void VolumeChangedEventHandler(object sender, AudioVolumeNotificationData data);
}
