/*
 * Keeps three durations read from JSON in private fields and exposes each only as a string
 * formatted by Utils.HumanReadableTime.
 */
using Newtonsoft.Json;

namespace ZENTATRO.HitCall.Data
{
    public class Duration
    {
        /// <summary>
        /// Only the JsonProperty attribute fills these private fields; nothing in the class assigns
        /// them.
        /// </summary>
        [JsonProperty("total")]
        private double _total;
        public string Total
        {
            get
            {
                return Utils.HumanReadableTime(_total);
            }
        }

        [JsonProperty("sales")]
        private double _sales;
        public string Sales
        {
            get
            {
                return Utils.HumanReadableTime(_sales);
            }
        }

        [JsonProperty("online")]
        private double _online;
        public string Online
        {
            get
            {
                return Utils.HumanReadableTime(_online);
            }
        }
    }
}
