/*
 * Holds one SMS message's fields and turns its date text, laid out as yy/MM/dd,HH:mm:ss, into a
 * DateTime.
 */
using System;
using System.Globalization;

namespace ZENTATRO.HitCall.Data
{
    public class SmsMessage
    {
        public int Index { get; set; }
        public DateTime Date { get; set; }
        public string Phone { get; set; }
        public string Name { get; set; }
        public string Message { get; set; }
        public bool IsRead { get; set; }
        public bool IsMultipart { get; set; }
        public bool MoreMessages { get; set; }
        public DateTime MessageReceived { get; set; }

        public static DateTime SmsDateStringToDateTime(string date)
        {
            try
            {
                // Culture-invariant and exact: any other layout, such as missing seconds, throws
                // and falls into the catch.
                return DateTime.ParseExact(date, "yy/MM/dd,HH:mm:ss", CultureInfo.InvariantCulture);
            }
            catch
            {
                    Log.Instance.WriteLog($"Failed to convert sms datetime ({date})");
               // DateTime.MinValue marks a date that could not be read; the failure is logged, not
               // thrown.
               return DateTime.MinValue;
            }
        }
    }
}
