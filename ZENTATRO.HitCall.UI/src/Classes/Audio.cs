/*
 * Builds the choices for notification and ringtone sounds and maps raw setting strings and
 * embedded streams to them. GetNotificationFile and GetAudioFile turn an enum key into an entry
 * whose label is a localized word plus a number. Any key without its own case becomes a Mute entry
 * with a null path. The Custom ringtone keeps the custom_ringtone_path setting only when that file
 * exists. GetNotificationKey parses a stored string into a key, and GetStream maps the same three
 * notification cases to embedded sound data.
 */
using System.IO;
using System.IO.Packaging;
using System.Windows;

using ZENTATRO.HitCall.UI.Properties;

namespace ZENTATRO.HitCall.UI.Classes
{
    /// <summary>
    /// ToString returns Name, so a list bound to these objects shows the localized label. Neither
    /// constructor sets Volume, so it stays 0 until it is assigned.
    /// </summary>
    public class AudioBase
    {
        public string Name { get; set; }
        public string StringPath { get; set; }
        public float Volume { get; set; }

        /// <summary>
        /// stringPath defaults to an empty string, but the Mute fallbacks pass null, so StringPath
        /// can hold either value.
        /// </summary>
        public AudioBase(string name, string stringPath = "")
        {
            this.Name = name;
            this.StringPath = stringPath;
        }

        public override string ToString()
        {
            return this.Name;
        }
    }

    /// <summary>
    /// Base for Audio enum type
    /// </summary>
    public class NotificationFile : AudioBase
    {
        public NotificationKey Key { get; set; }
        public NotificationFile(NotificationKey key, string name, string stringPath = "") : base(name, stringPath)
        {
            this.Key = key;
        }
    }

    public class AudioFile : AudioBase
    {
        public AudioKey Key { get; set; }
        public AudioFile(AudioKey key, string name, string stringPath = "") : base(name, stringPath)
        {
            this.Key = key;
        }

    }

    /// <summary>
    /// Audio
    /// </summary>
    public static class AudioResource
    {
        /// <summary>
        /// Get audio file
        /// </summary>
        /// <param name="key">Key of audio</param>
        /// <returns>An instance of Audio class</returns>
        public static NotificationFile GetNotificationFile(this NotificationKey key)
        {
            NotificationFile notification;

            switch (key)
            {
                case NotificationKey.Notification1:
                    notification = new NotificationFile(key, App.DialogService.Lang("lng_notification") + " 1");
                    break;
                case NotificationKey.Notification2:
                    notification = new NotificationFile(key, App.DialogService.Lang("lng_notification") + " 2");
                    break;
                case NotificationKey.Notification3:
                    notification = new NotificationFile(key, App.DialogService.Lang("lng_notification") + " 3");
                    break;
                default:
                    // Reached for Mute and for any integer cast into NotificationKey that has no
                    // case above. The entry is always keyed Mute, not with the key that was passed
                    // in.
                    notification = new NotificationFile(NotificationKey.Mute, App.DialogService.Lang("lng_nonotification"), null);
                    break;
            }
            return notification;
        }

        public static AudioFile GetAudioFile(this AudioKey key)
        {
            AudioFile audio;

            switch (key)
            {
                case AudioKey.Classic:
                    audio = new AudioFile(key, App.DialogService.Lang("lng_sound") + " 1");
                    break;
                case AudioKey.Office:
                    audio = new AudioFile(key, App.DialogService.Lang("lng_sound") + " 2");
            break;
                case AudioKey.Office2:
                    audio = new AudioFile(key, App.DialogService.Lang("lng_sound") + " 3");
                    break;
                case AudioKey.Simple:
                    audio = new AudioFile(key, App.DialogService.Lang("lng_sound") + " 4");
                    break;
                case AudioKey.Tone:
                    audio = new AudioFile(key, App.DialogService.Lang("lng_sound") + " 5");
                    break;
                case AudioKey.Custom:
                    // The label stays as the localized browse text unless the setting points to a
                    // file that exists. For example, a setting that names a deleted file gives the
                    // browse label and an empty StringPath.
                    string name = App.DialogService.Lang("lng_browse");
                    string path = string.Empty;
                    if (!string.IsNullOrEmpty(App.Settings["custom_ringtone_path"]))
                    {
                        path = App.Settings["custom_ringtone_path"];
                        if (!File.Exists(path))
                        {
                            path = string.Empty;
                        }
                        else
                        {
                            name = path.GetCustomFileName();
                        }
                    }
                    audio = new AudioFile(key, name, path);
                    break;
                default:
                    audio = new AudioFile(AudioKey.Mute, App.DialogService.Lang("lng_nosound"), null);
                    break;

            }
            return audio;
        }

        /// <summary>
        /// If Path.GetFileName throws, the method returns the browse label, so there is always
        /// display text. A path such as C:\tones\ring.wav gives ring.wav.
        /// </summary>
        public static string GetCustomFileName(this string path)
        {
            string name = App.DialogService.Lang("lng_browse");

            try
            {
                name = Path.GetFileName(path);
                
            }
            catch 
            {

            }

            return name;
        }


        /// <summary>
        /// Get stream of audio file by the key
        /// </summary>
        /// <param name="key">key</param>
        /// <returns>stream of audio file</returns>
        public static UnmanagedMemoryStream GetStream(this NotificationKey key)
        {
            // Returns null for Mute or any value other than the three notification keys, so a
            // caller has to handle null before playing.
            UnmanagedMemoryStream stream;

            switch (key)
            {
                case NotificationKey.Notification1:
                    stream = Resources.connected;
                    break;
                case NotificationKey.Notification2:
                    stream = Resources.beep;
                    break;
                case NotificationKey.Notification3:
                    stream = Resources.beep_long;
                    break;
                default:
                    stream = null;
                    break;
            }
            return stream;
        }

        /// <summary>
        /// Get NotificationKey from Raw value (string)
        /// </summary>
        /// <param name="rawValue">string</param>
        /// <returns>NotificationKey</returns>
        public static NotificationKey GetNotificationKey(this string rawValue)
        {
            // Starting at Mute means a null, empty or non-numeric string such as "abc" gives Mute.
            NotificationKey key = NotificationKey.Mute;

            int notificationValue;
            if (int.TryParse(rawValue, out notificationValue))
            {
                // The cast has no range check. An integer with no matching member still becomes a
                // key and falls into the default branches of GetNotificationFile and GetStream.
                key = (NotificationKey)notificationValue;
            }

            return key;
        }

        
}
}
