using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace ZENTATRO.HitCall.Data
{
    /// <summary>
    /// Booking of a resource. Times arrive as strings and are parsed again on every read of
    /// StartTime or EndTime.
    /// </summary>
    public class ResourceTime
    {
        /// <summary>
        /// Resource's id.
        /// </summary>
        [JsonProperty("resource_id")]
        public int ResourceId
        {
            get;
            set;
        }

        /// <summary>
        /// Booking id.
        /// </summary>
        [JsonProperty("booking_id")]
        public int BookingId
        {
            get;
            set;
        }

        [JsonProperty("name")]
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// Start time in string.
        /// </summary>
        [JsonProperty("start_time")]
        public string StartTimeStr
        {
            get;
            set;
        }

        /// <summary>
        /// End time in string.
        /// </summary>
        [JsonProperty("end_time")]
        public string EndTimeStr
        {
            get;
            set;
        }

        /// <summary>
        /// Button description.
        /// </summary>
        [JsonProperty("description")]
        public string BookingDescription
        {
            get;
            set;
        }

        /// <summary>
        /// Button title.
        /// </summary>
        [JsonProperty("title")]
        public string BookingTitle
        {
            get;
            set;
        }

        [JsonProperty("contact_name")]
        public string ContactName
        {
            get;
            set;
        }

        /// <summary>
        /// Any exception from parsing, including on a null string, yields DateTime.MinValue.
        /// </summary>
        public DateTime StartTime
        {
            get
            {
                DateTime startTime = DateTime.MinValue;
                try
                {
                    startTime = Utils.ConvertStringToDateTime(StartTimeStr);
                }
                catch
                {
                }
                return startTime;
            }
        }

        public DateTime EndTime
        {
            get
            {
                DateTime endTime = DateTime.MinValue;
                try
                {
                    endTime = Utils.ConvertStringToDateTime(EndTimeStr);
                }
                catch
                {
                }
                return endTime;
            }
        }

        /// <summary>
        /// Default constructor, required for json deserialization.
        /// </summary>
        public ResourceTime()
        {
        }

        /// <summary>
        /// Is full day reserved for the day.
        /// </summary>
        /// <param name="selectedDay">Selected date.</param>
        /// <param name="startRangeMinutes">Booking day start range.</param>
        /// <param name="endRangeMinutes">Booking day end range.</param>
        /// <returns>True if yes else false.</returns>
        public bool IsFullDayReserve(DateTime selectedDay, int startRangeMinutes, int endRangeMinutes)
        {
            // Minutes since midnight, e.g. 08:30 gives 510.
            int resStart = StartTime.Hour * 60 + StartTime.Minute;
            int resEnd = EndTime.Hour * 60 + EndTime.Minute;
            
            // Full when the booking crosses midnight or covers the whole range. With range
            // 480–960, a booking of 08:00–16:00 passes because 480 <= 480 and 960 is not < 960.
            bool sameDayOrInRange = StartTime.Date != EndTime.Date ||
                                    ((resStart <= startRangeMinutes) && !(resEnd < endRangeMinutes));

            DateTime nextDay = selectedDay.AddDays(1);
            // Fails a booking that starts after selectedDay and after the range start, or ends
            // before the next day and before the range end.
            bool hasOutOfRange = (StartTime > selectedDay && resStart > startRangeMinutes) ||
                                 (EndTime < nextDay && resEnd < endRangeMinutes);
            return sameDayOrInRange && !hasOutOfRange;
        }

        /// <summary>
        /// Same test as the first part of IsFullDayReserve, without the checks against a selected
        /// day.
        /// </summary>
        public bool IsFullDayReserveStrict(int startRangeMinutes, int endRangeMinutes)
        {
            int resStart = StartTime.Hour * 60 + StartTime.Minute;
            int resEnd = EndTime.Hour * 60 + EndTime.Minute;

            return (StartTime.Date != EndTime.Date ||
                    ((resStart <= startRangeMinutes) && !(resEnd < endRangeMinutes)));
        }

        /// <summary>
        /// Parses to string helper method.
        /// </summary>
        /// <param name="data">Data to parse.</param>
        /// <returns>String of parsed items seperated by ', '.</returns>
        public static string ParseContactName(JToken data)
        {
            if (data == null)
            {
                return string.Empty;
            }

            List<string> bookingNames = new List<string>();
    
            // Expects a list of objects, each with a name. For example,
            // [{"name":"A"},{"name":"B"}] gives "A, B". An item without a name throws.
            foreach (var token in data)
            {
                bookingNames.Add(token["name"].ToString());
            }

            return string.Join(", ", bookingNames);
        }
    }
}
