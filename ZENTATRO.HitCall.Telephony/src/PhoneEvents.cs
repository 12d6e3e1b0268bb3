/*
 * Declares the EventArgs payloads the telephony layer hands to handlers for SMS, status text with
 * signal level, errors, audio output switching, AT exceptions, mode changes and incoming calls.
 * Each is a plain class of public fields, so the raiser fills the fields and handlers read them.
 */
namespace ZENTATRO.HitCall.Telephony
{
    using ZENTATRO.HitCall.Data;
    using System;

    public class SmsEventArgs : EventArgs
    {
        public SmsMessage Data;
    }

    public class SmsListEventArgs : EventArgs
    {
        public SmsMessage[] Data;
    }

    public class PhoneEventArgs : EventArgs
    {
        public string Data;
        public int SignalLevel;
    }

    public class PhoneEventErrorArgs : EventArgs
    {
        public string ErrorMessage;
    }

    public class PhoneEnableAudioOutputEventArgs : EventArgs
    {
        /// <summary>
        /// Only the two audio classes start with a preset message; every other field here defaults
        /// to null or 0.
        /// </summary>
        public string message = "Voice is enabled";
    }

    public class PhoneDisableAudioOutputEventArgs : EventArgs
    {
        public string message = "Disable audio handles!";
    }

    public class PhoneATExceptionArgs : EventArgs
    {
        public Exception exception;
    }

    public class PhoneModeEventArgs : EventArgs
    {
        public int Mode;
        public string SubMode;
    }
    public class PhoneIncomingCallEventArgs : EventArgs
    {
        public string PhoneNumber;
    }
}
