/*
 * Declares a stopped-event delegate and enums for sound choices and confirmation kinds.
 */
using System;
using NAudio.Wave;

namespace ZENTATRO.HitCall.UI.Classes
{
    public delegate void StoppedEventHandler(object sender, EventArgs e);

    /// <summary>
    /// Mute is value zero in both key enums, so an unset key reads as Mute.
    /// </summary>
    public enum AudioKey { Mute, Custom, Classic, Office, Office2, Tone, Simple }
    public enum NotificationKey { Mute, Notification1, Notification2, Notification3 }
    public enum ConfirmationType { OrderEmail, OrderSms, BookingEmail, BookingSms }
}
