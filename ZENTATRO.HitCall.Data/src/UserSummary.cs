/*
 * Carries a user's statistics read from JSON and turns them into display strings. Counts stay
 * plain ints. Times pass through Utils.HumanReadableTime. Money values and percentages are
 * formatted to two decimals in the invariant culture, so the decimal separator is always a dot.
 * AllCampaigns gates the daily worktime and talk ratio, which come back null while it is false.
 * ListDetails gathers everything into a dictionary keyed by lng_ strings, whose values mix ints,
 * strings and nulls.
 */
using System;
using System.Globalization;
using System.Collections.Generic;

using Newtonsoft.Json;

namespace ZENTATRO.HitCall.Data
{
    public class UserSummary
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("group_id")]
        public string Group_id { get; set; }

        [JsonProperty("sales_nr")]
        public int Sales_nr { get; set; }

        [JsonProperty("calls_nr")]
        public int Calls_nr { get; set; }

        [JsonProperty("contacts_nr")]
        public int Contacts_nr { get; set; }

        [JsonProperty("prospects")]
        public int Prospects { get; set; }

        [JsonProperty("offers_nr")]
        public int Offers_nr { get; set; }

        [JsonProperty("bookings_nr")]
        public int Bookings_nr { get; set; }

        [JsonProperty("deleted_bookings_nr")]
        public int Deleted_bookings_nr { get; set; }

        [JsonProperty("deleted_sales_nr")]
        public int Deleted_sales_nr { get; set; }

        /// <summary>
        /// Worktime is held as a long, while the other time fields are doubles.
        /// </summary>
        [JsonProperty("worktime")]
        private long _worktime;
        public string Worktime
        {
            get
            {
                return Utils.HumanReadableTime(_worktime);
            }
        }

        [JsonProperty("total_sale_values")]
        private double _totalSalesValue;
        public string TotalSalesValue
        {
            get
            {
                // The custom format rounds to two places and adds no group separator: 1234.567
                // gives "1234.57".
                return string.Format(
                     CultureInfo.InvariantCulture, "{0:0.00}",
                    _totalSalesValue);
            }
        }

        [JsonProperty("average_sale_values")]
        public double _averageSalesValue;
        public string AverageSalesValue
        {
            get
            {
                return string.Format(
                     CultureInfo.InvariantCulture, "{0:0.00}",
                    _averageSalesValue);
            }
        }

        [JsonProperty("total_offer_values")]
        private double _totalOffersValue;
        public string TotalOffersValue
        {
            get
            {
                return string.Format(
                     CultureInfo.InvariantCulture, "{0:0.00}",
                    _totalOffersValue);
            }
        }

        [JsonProperty("average_offer_values")]
        public double _averageOffersValue;
        public string AverageOffersValue
        {
            get
            {
                return string.Format(
                     CultureInfo.InvariantCulture, "{0:0.00}",
                    _averageOffersValue);
            }
        }

        [JsonProperty("pull")]
        private double _pull;
        public string Pull
        {
            get
            {
                // An unquoted % in a custom numeric format multiplies the value by 100, so a
                // stored 0.125 shows as "12.50 %".
                return string.Format(
                     CultureInfo.InvariantCulture, "{0:0.00} %",
                    _pull);
            }
        }

        [JsonProperty("daily_talktime")]
        private double _dailyTalktime;
        public string DailyTalktime
        {
            get
            {
                return Utils.HumanReadableTime(_dailyTalktime);
            }
        }

        [JsonProperty("daily_worktime")]
        private double _dailyWorktime;
        public string DailyWorktime
        {
            get
            {
                // Null here leaves the lng_dailyworktime entry of ListDetails with a null value.
                if (!AllCampaigns) return null;
                
                 return Utils.HumanReadableTime(_dailyWorktime);
            }
        }

        [JsonProperty("talk_ratio")]
        private double _talkRatio;
        public string TalkRatio
        {
            get
            {
                // Same gate as DailyWorktime.
                if (!AllCampaigns) return null;

                 // As with Pull, the % scales by 100: a stored 0.4 becomes "40.00 %".
                 return string.Format(
                    CultureInfo.InvariantCulture, "{0:0.00} %",
                    _talkRatio);
            }
        }

        [JsonProperty("average_call_duration")]
        private double _averageCallDuration;
        public string AverageCallDuration
        {
            get
            {
                return Utils.HumanReadableTime(_averageCallDuration);
            }
        }

        [JsonProperty("average_successful_call")]
        private double _averageSuccessfulCall;
        public string AverageSuccessfulCall
        {
            get
            {
                return Utils.HumanReadableTime(_averageSuccessfulCall);
            }
        }

        [JsonProperty("average_unsuccessful_call")]
        public double _averageUnsuccessfulCall;
        public string AverageUnsuccessfulCall
        {
            get
            {
                return Utils.HumanReadableTime(_averageUnsuccessfulCall);
            }
        }

        [JsonProperty("mean_time_between_sale")]
        public double _meanTimeBetweenSale;
        public string MeanTimeBetweenSale
        {
            get
            {
                return Utils.HumanReadableTime(_meanTimeBetweenSale);
            }
        }

        /// <summary>
        /// ListDetails reads Durations.Total and Durations.Online without a check, so this must be
        /// set before calling it, or the call throws.
        /// </summary>
        [JsonProperty("duration")]
        public Duration Durations { get; set; }

        /// <summary>
        /// Has no JsonProperty name; while it is false, DailyWorktime and TalkRatio return null.
        /// </summary>
        public bool AllCampaigns { get; set; }

        #region Generate dictionary

        /// <summary>
        /// Builds a new dictionary on each call. Sales and bookings mention deletions only when
        /// their count is above zero. For example, 5 sales with 2 deleted give "5 (lng_deleted 2)",
        /// and with none deleted just "5". Calls, contacts, prospects and offers go in as ints. The
        /// other entries are strings or null.
        /// </summary>
        public Dictionary<object, object> ListDetails()
        {
            
            var dict = new Dictionary<object, object>() { 

                {"lng_calls", this.Calls_nr},
                {"lng_contacts", this.Contacts_nr},
                {"lng_prospects", this.Prospects},

                {"lng_sales", Deleted_sales_nr > 0 ? String.Format("{0} ({1} {2})", Sales_nr, "lng_deleted", Deleted_sales_nr) : Sales_nr.ToString()},
                {"lng_offers", this.Offers_nr},
                {"lng_bookings", Deleted_bookings_nr > 0 ? String.Format("{0} ({1} {2})", Bookings_nr, "lng_deleted", Deleted_bookings_nr) : Bookings_nr.ToString()},
                {"lng_pullpercent", this.Pull},
                {"lng_totalsalesvalue", this.TotalSalesValue},
                {"lng_averagesalesvalue", this.AverageSalesValue},


                {"lng_totaloffersvalue", this.TotalOffersValue},
                {"lng_averageoffersvalue", this.AverageOffersValue},


                {"lng_totalcallduration", this.Durations.Total},
                {"lng_callonlineduration", this.Durations.Online},
                {"lng_dailytalktime", this.DailyTalktime},
                {"lng_averagecallduration", this.AverageCallDuration},
                {"lng_averagesuccessfulcallduration", this.AverageSuccessfulCall},
                {"lng_averageunsuccessfulcall", this.AverageUnsuccessfulCall},

                {"lng_meantimebetween", this.MeanTimeBetweenSale},

                {"lng_dailyworktime", this.DailyWorktime},
                {"lng_talkratio", this.TalkRatio},


            };

            return dict;
        }

        #endregion
    }
}
