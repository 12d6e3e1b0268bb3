/*
 * Static helpers and extension methods shared across the data layer: starting the external
 * updater, reading and writing properties by underscored names through reflection, hashing
 * strings, converting dates between MySQL-style strings, culture formats and ISO 8601, and
 * switching phone numbers between the +358 and leading-zero forms. Settings go through the
 * application's Settings store, where SetSetting saves at once and GetSetting, GetLanguage,
 * ChangeLanguage and GetLanguageForRequest all work on the same "Language" entry in the "/xx_YY/"
 * form listed in supported_langs. Three of the date parsers return DateTime.MinValue on failure
 * instead of throwing, and DateTimeToMySQL turns MinValue into an empty string.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Globalization;
using System.Text;
using System.Security.Cryptography;
using ZENTATRO.HitCall.Database;

namespace ZENTATRO.HitCall.Data
{
    public static class Utils
    {

        /// <summary>
        /// Starts ZENTATRO.HitCall.Updater.exe from the running executable's folder with three
        /// arguments: this process id, the quoted executable path and the quoted installer path.
        /// Returns true as soon as the updater is started, without waiting for it, and false
        /// without doing anything when the installer file doesn't exist.
        /// </summary>
        public static bool RunApplicationUpdater(string pathToInstaller)
        {

            if (System.IO.File.Exists(pathToInstaller))
            {
                // Element 0 of the command-line arguments is the program's own path; its directory
                // is where the updater is looked for.
                string appPath = Environment.GetCommandLineArgs()[0];
                int curProcid = System.Diagnostics.Process.GetCurrentProcess().Id;

                System.Diagnostics.Process proc = new System.Diagnostics.Process();
                proc.StartInfo.FileName = System.IO.Path.GetDirectoryName(appPath) + "\\ZENTATRO.HitCall.Updater.exe";

                proc.StartInfo.Arguments = curProcid.ToString() +" \"" + appPath + "\" \"" + pathToInstaller + "\"";
                Log.Instance.WriteLog(string.Format("arguments for updater: "+proc.StartInfo.Arguments));

                proc.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                proc.Start();

                return true;
            }
            
            return false;
        }

        /// <summary>
        /// Returns hitcall storage path for current user.
        /// </summary>
        
        public static string AppDir()
        {
            return FolderManager.Instance.ApplicationDataFolder;
        }

        public static string AppRecordingsDir()
        {
            // The subfolder name is appended with no separator of its own, so the result is a
            // proper path only if ApplicationDataFolder ends with a backslash.
            return AppDir() + "Recordings\\";
        }

        /// <summary>
        /// Maps an underscored name to a public property and returns its value, or null when there
        /// is no such property. GetProperty doesn't find fields, so on User "idle_time" resolves to
        /// IdleTime while "email" returns null because Email is a field.
        /// </summary>
        public static object GetFieldValue(object obj, string field)
        {
            object value = null;

            PropertyInfo propInfo = obj.GetType().GetProperty(ToPascalCase(field));
            if (propInfo != null)
            {
                value = propInfo.GetValue(obj, null);
            }
            return value;
        }

        /// <summary>
        /// Same name lookup as GetFieldValue; an unknown name is ignored silently and a value of
        /// the wrong type makes SetValue throw. Returns the same object so calls can be chained.
        /// </summary>
        public static object SetFieldValue(string field, object value, object obj)
        {
            PropertyInfo propInfo = obj.GetType().GetProperty(ToPascalCase(field));
            if (propInfo != null)
            {
                propInfo.SetValue(obj, value, null);
            }
            return obj;
        }

        /// <summary>
        /// Lower-case names that mark a field as a phone number when they appear after the colon in
        /// a Field's Value.
        /// </summary>
        private static string[] _phoneFieldNames = new string[] 
        {
            "marketing_manager_phone",
            "phone", "phone2", "gsm", "gsm2",
            "contact_1_phone", "contact_2_phone",
            "contact_3_phone", "contact_4_phone"
         };

        /// <summary>
        /// A field counts as a phone field when its Value has exactly one colon and the part after
        /// it, lower-cased, is in _phoneFieldNames: "customer:GSM2" qualifies, while "a:b:phone"
        /// splits into three parts and doesn't. An unknown field name gives false.
        /// </summary>
        public static Boolean IsPhonenumberField(this string fieldname, Field[] search)
        {
            Field f = GetFieldByName(fieldname, search);
            bool isPhone = false;

            if (f != null)
            {
                if (f.Value.Contains(":"))
                {
                    string[] parts = f.Value.Split(':');
                    if ((parts.Length == 2) && _phoneFieldNames.Contains(parts[1].ToLower()))
                    {
                        isPhone = true;
                    }
                }
            }
            return isPhone;
        }

        public static Field GetFieldByName(string name, Field[] search)
        {
            // Case-sensitive exact match; the loop always runs to the end, so with duplicate names
            // the last match is returned, and null when none match.
            Field found = null;

            foreach (Field field in search)
            {
                if (name == field.Name)
                {
                    found = field;
                }
            }

            return found;
        }

        /// <summary>
        /// Convert underscored string to pascal cased.
        /// </summary>
        /// <param name="mText">String to be converted</param>
        /// <returns>Converted string</returns>
        public static string ToPascalCase(string mText)
        {
            string mResult = "";
            try
            {
                // Underscores become spaces so ToTitleCase capitalises each word, then the spaces
                // are removed: "contact_1_phone" gives "Contact 1 Phone" and then "Contact1Phone".
                // ToTitleCase leaves all-capital words as they are, so "API_KEY" becomes "APIKEY",
                // and the current culture's casing rules apply.
                mText = mText.Replace('_', ' ');
                mResult = Thread.CurrentThread.CurrentCulture.TextInfo.ToTitleCase(mText).Replace(" ", "");
            }
            catch
            {
                // Reached on null input, where Replace throws, so null comes back as null.
                mResult = mText;
            }
            return mResult;
        }

        /// <summary>
        /// Hashes the UTF-8 bytes and returns BitConverter's form: upper-case hex pairs joined by
        /// hyphens, 95 characters for the 32-byte digest. This differs from md5, which returns
        /// lower-case hex with no separators.
        /// </summary>
        public static string SHA256(string input)
        {
            SHA256CryptoServiceProvider shaM = new SHA256CryptoServiceProvider();

            System.Text.UTF8Encoding ue = new System.Text.UTF8Encoding();
            byte[] arrBytes = ue.GetBytes(input);

            return BitConverter.ToString(shaM.ComputeHash(arrBytes));
        }

        /// <summary>
        /// MD5 implementation, derived from:
        /// http://msdn.microsoft.com/en-us/library/system.security.cryptography.md5.aspx
        /// </summary>
        /// <param name="password"></param>
        /// <returns>MD5 hashed string</returns>
        public static string md5(string password)
        {
            String hash;
            // The MD5 instance is disposed after this single use.
            using (MD5 md5Hash = MD5.Create())
            {
                hash = GetMd5Hash(md5Hash, password);                
            }
            return hash;
        }


        /// <summary>
        /// Extension to convert DateTime (server based local) to MySQL format.
        /// </summary>
        /// <param name="dateTime"></param>
        /// <returns></returns>
        public static string DateTimeToMySQL(this DateTime dateTime)
        {
            DateTime dt;
            string datetime = "";

            // Round-trips through the fixed format, which drops fractions of a second, and
            // re-parses with the current culture; DateTime.MinValue, or text that culture can't
            // read back, yields an empty string.
            if (DateTime.TryParse(dateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), out dt))
            {
                if (!dt.Equals(DateTime.MinValue))
                {
                    datetime = dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                }
            }

            return datetime;
        }

        /// <summary>
        /// Convert MySQL timestamp in String format yyyy-MM-dd HH:mm:ss to DateTime
        /// Requires: datetime has to be in UTC
        /// </summary>
        /// <param name="datetime"></param>
        /// <returns></returns>
        public static DateTime MySQLToDateTime(string datetime)
        {
            DateTime dateTime;
            // The TryParse result is ignored: unreadable or null input leaves default(DateTime),
            // which equals DateTime.MinValue. Parsing uses the current culture and the value isn't
            // converted between time zones.
            DateTime.TryParse(datetime, out dateTime);
            return dateTime;
        }

        /// <summary>
        /// Convert MySQL timestamp in String format yyyy-MM-dd HH:mm:ss to 
        /// local DateTime object.
        /// </summary>
        /// <param name="dateString"></param>
        /// <returns></returns>
        public static DateTime ConvertDBStringToDateTime(this String dateString)
        {
            DateTime date = DateTime.MinValue;

            try
            {
                // Only the exact pattern is accepted, so a value with fractions of a second or a
                // 'T' separator fails; any failure, null included, leaves DateTime.MinValue.
                date =
                DateTime.ParseExact(
                    dateString,
                    "yyyy-MM-dd HH:mm:ss",
                    CultureInfo.InvariantCulture
                );
            }
            catch
            {
                ;
            }

            return date;
        }

        /// <summary>
        /// Convert string in local date format to DateTime
        /// </summary>
        /// <param name="dateString"></param>
        /// <returns></returns>
        public static DateTime ConvertStringToDateTime(this String dateString)
        {
            DateTime date = DateTime.MinValue;

            if (string.IsNullOrEmpty(dateString))
            {
                Log.Instance.WriteLog("ConvertLocalStringToDateTime - EMPTY VALUE");
                return DateTime.MinValue;
            }

            try
            {
                // Tries the current culture first and then the invariant culture; if both fail,
                // the exception is logged and the method returns DateTime.MinValue, which the
                // failed TryParse already put in date.
                if (!DateTime.TryParse(dateString, out date))
                {
                    Log.Instance.WriteLog(String.Format("Failed to parse datetime with currentCulture ({0})", dateString));
                    date = DateTime.Parse(dateString, CultureInfo.InvariantCulture);
                }
            }
            catch (Exception ex)
            {
                Log.Instance.WriteLog(String.Format("Exception while parsing datetime with invarianCulture ({0})", dateString));
                Log.Instance.logException(ex);
                ;
            }

            return date;
        }




        /// <summary>
        /// Converts DateTime to local string representation.
        /// </summary>
        /// <param name="dateTime">DateTime to be converted to string.</param>
        /// <returns>Localized string representation of DateTime</returns>
        public static string ToLocalizedDateTimeString(this DateTime dateTime)
        {
            // Uses the current culture's short date and short time patterns, joined by a space.
            return string.Format("{0} {1}",
                dateTime.ToShortDateString(), dateTime.ToShortTimeString()
            );
        }

        /// <summary>
        /// Converts DateTime to local short date string representation.
        /// </summary>
        /// <param name="dateTime"></param>
        /// <returns></returns>
        public static string ToLocalizedShortDateString(this DateTime dateTime)
        {
            return dateTime.ToShortDateString();
        }

        public static string ToLocalizedShortTimeString(this DateTime dateTime)
        {
            return dateTime.ToShortTimeString();
        }

        /// <summary>
        /// Returns local presentation format for day and month.
        /// </summary>
        /// <returns></returns>
        public static string GetDayMonthShortPattern()
        {
            // Month-first cultures have a MonthDayPattern starting with "M", e.g. en-US "MMMM d",
            // and get "MM.dd"; every other culture gets "dd.MM". The separator is a dot whatever
            // the culture uses.
            if (CultureInfo.CurrentCulture.DateTimeFormat.MonthDayPattern.StartsWith("M"))
            {
                return "MM.dd";
            }
            else
            {
                return "dd.MM";
            }

        }

        /// <summary>
        /// Retrieve setting from storage.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static string GetSetting(string name)
        {
            // The Settings indexer throws for a name not defined in the settings.
            string value = Data.Properties.Settings.Default[name].ToString();

            // Guess a language if none set.
            if (name == "Language" && string.IsNullOrEmpty(value))
            {
                // An empty Language is replaced by the installed UI culture in the stored form,
                // e.g. "fi-FI" gives "/fi_FI/", if that is listed in supported_langs, and by
                // "/en_US/" otherwise. The guess is returned but not saved.
                CultureInfo local = CultureInfo.InstalledUICulture;
                string culture = "/" + local.ToString().Replace("-", "_") + "/";
                if (supported_langs.Contains(culture))
                {
                    value = culture;
                }
                else
                {
                    value = "/en_US/";
                }

            }
            return value;
        }

        /// <summary>
        /// Store setting to the storage.
        /// </summary>
        /// <param name="name"></param>
        public static void SetSetting(string name, string value)
        {
            // Each call saves the whole settings store at once, so changing several values means
            // several saves.
            Data.Properties.Settings.Default[name] = value;
            Data.Properties.Settings.Default.Save();
        }

        public static string GetLanguage()
        {
            // Falls back to "/en_US/" whenever the stored value isn't in supported_langs, unlike
            // GetSetting, which returns any stored value.
            string lang = GetSetting("Language");
            if (supported_langs.Contains(lang))
            {
                return lang;
            }
            return "/en_US/";
        }

        public static string ChangeLanguage(string language)
        {
            // A null language leaves the setting as it is; any other string is saved without
            // checking it against supported_langs. Returns what GetSetting then reads, including
            // the guessed language for an empty value.
            if (language != null)
            {
                SetSetting("Language", language);
            }

            return GetSetting("Language");
        }

        /// <summary>
        /// Language codes in the stored form, slashes and underscore included; GetSetting and
        /// GetLanguage compare whole strings against these entries.
        /// </summary>
        private static ArrayList supported_langs = new ArrayList
        {
            "/fi_FI/",
            "/en_US/",
            "/de_DE/",
            "/ru_RU/"
        };

        /// <summary>
        /// Helper method for returning valid languages for the server.
        /// </summary>
        /// <returns></returns>
        public static string GetLanguageForRequest()
        {
            // Strips the slashes and swaps the underscore, so "/de_DE/" becomes "de-DE". Reads
            // through GetSetting rather than GetLanguage, so an unsupported stored value is passed
            // on as well.
            return GetSetting("Language").Replace("/", "").Replace("_", "-");
        }

        /// <summary>
        /// Returns first new day with worktime.
        /// </summary>
        /// <returns></returns>
        public static DateTime GetNextAvailableWorktime()
        {

            // Starts from today at midnight. Only weekends are skipped: Friday +3, Saturday +2 and
            // Sunday +1 all land on Monday, and any other weekday moves to the next day.
            DateTime dt = DateTime.Today;

            // If it is friday add three days, if it is saturday add two
            // if it is sunday or anything else add one.
            switch (dt.DayOfWeek)
            {
                case DayOfWeek.Friday:
                    {
                        dt = dt.AddDays(3);
                        break;
                    }
                case DayOfWeek.Saturday:
                    {
                        dt = dt.AddDays(2);
                        break;
                    }
                default:
                    {
                        dt = dt.AddDays(1);
                        break;
                    }
            }

            return dt;
        }

        /// <summary>
        /// Returns human readable time.
        /// </summary>
        /// <param name="time"></param>
        /// <returns></returns>
        public static string HumanReadableTime(double time)
        {
            // Fractions of a second are dropped, e.g. 61.7 s gives "00:01:01".
            TimeSpan span = TimeSpan.FromSeconds(time);
            // The total hours are shown, so whole days count: 90000 s (25 h) gives "25:00:00".
            return String.Format("{0:D2}:{1:D2}:{2:D2}",
                (int)span.TotalHours, span.Minutes, span.Seconds);
        }

        /// <summary>
        /// Return calculated byte size.
        /// </summary>
        /// <param name="size">Integer</param>
        /// <param name="unit">Byte formatting, KB or MB.</param>
        /// <returns></returns>
        public static int ByteFormatSize(int size, string unit)
        {
            // The unit is case-insensitive; anything other than "kb" or "mb" returns 0, and a null
            // unit throws. The arithmetic is int, so in an unchecked context 2048 MB wraps to
            // -2147483648.
            unit = unit.ToLower();
            int rv = 0;
            switch (unit)
            {
                case ("mb"):
                    {
                        rv = size * 1024 * 1024;
                        break;
                    }
                case ("kb"):
                    {
                        rv = size * 1024;
                        break;
                    }
            }
            return rv;
        }

        /// <summary>
        /// Returns the phonenumber unchanged.
        /// </summary>
        /// <param name="phoneNumber">Phonenumber string</param>
        /// <returns>The given phonenumber string.</returns>
        public static string PhoneNumberToStars(string phoneNumber)
        {
            return phoneNumber;
        }

        // Private functions /////////////////////////////////////////////////
        private static string GetMd5Hash(MD5 md5Hash, string input)
        {
            // Each byte becomes two lower-case hex digits, giving 32 characters for the 16-byte
            // digest.
            byte[] data = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(input));
            StringBuilder sBuilder = new StringBuilder();

            for (int i = 0; i < data.Length; i++)
            {
                sBuilder.Append(data[i].ToString("x2"));
            }

            return sBuilder.ToString();
        }

        /// <summary>
        /// Determines whether the array is present. 
        /// </summary>
        /// <param name="arr">The arr.</param>
        /// <returns></returns>
        public static bool IsEmptyArray<T>(this T[] arr)
        {
            // True for null or zero length; being an extension, it can be called on a null
            // reference.
            return arr == null || !(arr.Count() > 0);
        }

        /// <summary>
        /// Determines whether the dictionary is present.
        /// </summary>
        /// <param name="dictionary">The dictionary.</param>
        /// <returns>
        ///   <c>true</c> if the specified dictionary is empty; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsEmptyDictionary(this Dictionary<int, String> dictionary)
        {
            // Same rule as IsEmptyArray, for dictionaries keyed by int only.
            return dictionary == null || !(dictionary.Count() > 0);
        }


        public static void OpenWebBrowserToUrl(Uri url)
        {
            // The absolute URI is started as the file name, so the system's handler for its scheme
            // opens it; a relative Uri makes AbsoluteUri throw.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url.AbsoluteUri));
        }

        public static LocalDateSettings GetLocalRegion()
        {
            // This default instance is what callers get if reading the current culture throws; the
            // error is only logged.
            LocalDateSettings settings = new LocalDateSettings();
            try
            {
                CultureInfo currentCulture = CultureInfo.CurrentCulture;
                settings = new LocalDateSettings
                {
                    Region = currentCulture.TextInfo.CultureName,
                    FirstDayOfWeek = currentCulture.DateTimeFormat.FirstDayOfWeek.ToString(),
                    ShortDatePattern = currentCulture.DateTimeFormat.ShortDatePattern,
                    LongDatePattern = currentCulture.DateTimeFormat.LongDatePattern,
                    ShortTimePattern = currentCulture.DateTimeFormat.ShortTimePattern,
                    LongTimePattern = currentCulture.DateTimeFormat.LongTimePattern
                };
            }
            catch (Exception ex)
            {
                Log.Instance.WriteLog("Exception while fetching local region settings");
                Log.Instance.logException(ex);
            }
            return settings;
        }

        public static DateTime AddWeekdays(this DateTime datetime, int days)
        {
            // Steps one calendar day at a time in the direction of the sign and counts only Monday
            // to Friday, so Friday +1 gives Monday and Monday -1 gives Friday. Zero returns the
            // input unchanged, even on a weekend.
            var daysSign = Math.Sign(days);
            var daysToAdd = Math.Abs(days);
            var addedDays = 0;
            while (addedDays < daysToAdd)
            {
                datetime = datetime.AddDays(daysSign);
                if (datetime.DayOfWeek != DayOfWeek.Saturday && datetime.DayOfWeek != DayOfWeek.Sunday)
                    addedDays++;
            }
            return datetime;
        }

        /// <summary>
        /// Converts String to DateTime
        /// </summary>
        /// <param name="datetime"></param>
        /// <returns></returns>
        public static DateTime Iso8601ToDateTime(this String datetime)
        {
            // Throws on null or unreadable input. A string carrying an offset or 'Z' is converted
            // to local time by DateTime.Parse.
            DateTime date = DateTime.Parse(datetime, CultureInfo.InvariantCulture);
            return date;
        }

        public static string SqlToIso8601String(this string datetime)
        {
            if (!string.IsNullOrEmpty(datetime))
            {
                // A value without an offset is treated as local time by ToUniversalTime and then
                // written in the round-trip "o" format ending in Z. Null or empty input returns
                // null; unreadable input throws.
                DateTime date = DateTime.Parse(datetime, CultureInfo.InvariantCulture);
                date = date.ToUniversalTime();

                return date.ToString("o");
            }

            return null;

        }

        public static string ConvertToFinnishTimeZone(this string datetime)
        {
            // Input is returned untouched when empty or when the machine already runs in FLE
            // Standard Time. Otherwise it is parsed with the current culture as local time,
            // converted to that zone and written in the DateTimeToMySQL format.
            if (string.IsNullOrEmpty(datetime) || TimeZoneInfo.Local.Id.Equals("FLE Standard Time"))
                return datetime;

            DateTime date = DateTime.Parse(datetime);
            return TimeZoneInfo.ConvertTimeBySystemTimeZoneId(date, "FLE Standard Time").DateTimeToMySQL();
        }

        public static string RemoveAreaCode(this string phonenumber)
        {
            // Only a leading +358 triggers the change: "+358401234567" becomes "0401234567", and
            // other numbers come back as given.
            if (!phonenumber.StartsWith("+358"))
            {
                return phonenumber;
            }
            return phonenumber.Replace("+358", "0");
        }

        public static string AddAreaCode(this string phonenumber)
        {
            // Expects a leading trunk digit: the first character is dropped whatever it is, so
            // "0401234567" becomes "+358401234567", and an empty string throws.
            if (phonenumber.StartsWith("+358"))
            {
                return phonenumber;
            }
            return ("+358" + phonenumber.Substring(1));
        }

        public static string toggleAreaCode(this string phonenumber)
        {
            // Switches between the two forms, so "+358401234567" and "0401234567" map to each
            // other.
            if (!phonenumber.StartsWith("+358"))
            {
                return AddAreaCode(phonenumber);
            }
            return RemoveAreaCode(phonenumber);
        }

        public static Newtonsoft.Json.Linq.JObject AddClosurePositionsToRequest(
            this Newtonsoft.Json.Linq.JObject request, DateTime startTime, DateTime closureStart, DateTime closureEnd, 
            int callDuration, int eventCallDuration)
        {
            // Positions are whole seconds into the event call; callDuration - eventCallDuration is
            // the waiting time before it, which is taken off the offset. With closureStart 40 s
            // after startTime, callDuration 100 and eventCallDuration 80, the start is 40 - 20 =
            // 20. The start isn't clamped and can be negative.
            var closureStartPos = (int)(closureStart - startTime).TotalSeconds;
            // cut off pre-waiting time
            closureStartPos -= callDuration - eventCallDuration;
            // Without a closure end later than the start, the end position is the event call's
            // full length.
            var closureEndPos = eventCallDuration;
            if (!closureEnd.Equals(DateTime.MinValue) && closureEnd > closureStart)
            {
                // The closure length is added to the start position and capped at
                // eventCallDuration: in the example a 30 s closure gives 50, while a 70 s one
                // gives 90, capped to 80.
                closureEndPos = (int)(closureEnd - closureStart).TotalSeconds;
                // add waiting time to the end
                closureEndPos += closureStartPos;
                if (closureEndPos > eventCallDuration)
                    closureEndPos = eventCallDuration;
            }
            // The keys are written into the given object, which is returned so calls can be
            // chained.
            request["closure_start_position"] = closureStartPos;
            request["closure_end_position"] = closureEndPos;
            return request;
        }

    }
}
