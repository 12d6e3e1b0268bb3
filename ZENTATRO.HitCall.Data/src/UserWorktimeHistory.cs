/*
 * Holds one day of worktime history read from JSON and gives its date and break lengths as display
 * strings. The date text is kept as received and parsed only when read. Break lengths are whole
 * seconds shown as hh:mm:ss.
 */
using System;
using Newtonsoft.Json;

namespace ZENTATRO.HitCall.Data
{
    public class UserWorktimeHistory
    {
        [JsonProperty("date")]
        private string _date;
        public string Date
        {
            get
            {
                try
                {
                    // Expects year, month and day parts split on hyphens. A null string, a missing
                    // part, a non-number or an invalid day all land in the catch and yield an
                    // empty string.
                    var dates = _date.Split('-');
                    var date = new DateTime(int.Parse(dates[0]), int.Parse(dates[1]), int.Parse(dates[2]));
                    return Utils.ToLocalizedShortDateString(date);
                }
                catch (Exception)
                {
                    return "";
                }
            }
            set
            {
                _date = value;
            }
        }

        [JsonProperty("worktime")]
        public int Worktime { get; set; }

        [JsonProperty("paid_breaks")]
        private int _paidBreaks;

        public string PaidBreaks
        {
            get
            {
                // 3725 seconds gives 01:02:05. The hh part is hours within a day, so 25 hours
                // shows as 01:00:00.
                TimeSpan span = new TimeSpan(0, 0, _paidBreaks);
                return span.ToString(@"hh\:mm\:ss");
            }

            set
            {
                try
                {
                    // Non-numeric or null text sets zero instead of throwing.
                    _paidBreaks = int.Parse(value);
                }
                catch (Exception)
                {
                    _paidBreaks = 0;
                }
            }
        }

        [JsonProperty("unpaid_breaks")]
        private int _unpaidBreaks;

        public string UnpaidBreaks
        {
            get
            {
                TimeSpan span = new TimeSpan(0, 0, _unpaidBreaks);
                return span.ToString(@"hh\:mm\:ss");
            }
            set
            {
                try
                {
                    // Same fallback to zero as PaidBreaks.
                    _unpaidBreaks = int.Parse(value);
                }
                catch (Exception)
                {
                    _unpaidBreaks = 0;
                }
            }
        }
    }
}
