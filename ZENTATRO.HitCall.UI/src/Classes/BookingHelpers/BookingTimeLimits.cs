/*
 * Describes the bookable range as whole hours plus flags for whether each end falls on the hour or
 * at half past. It turns that range into minutes, two-digit hour strings and a count of hour rows.
 */
using ZENTATRO.HitCall.UI.Properties;

namespace ZENTATRO.HitCall.UI.Classes.BookingHelpers
{
    public class BookingTimeLimits
    {
        public int StartHour { get; set; }
        public int EndHour { get; set; }
        public bool EndHourIsFull { get; set; }
        public bool StartHourIsFull { get; set; }

        public BookingTimeLimits()
        {
        }

        public int GetStartRangeMinutes()
        {
            // A start that isn't full means half past. StartHour 8 gives 480 when full and 510
            // when not.
            return StartHourIsFull ? StartHour * 60 : (StartHour * 60) + 30;
        }

        public int GetEndHour()
        {
            return EndHourIsFull ? EndHour : EndHour + 1;
        }

        public int GetEndRangeMinutes()
        {
            return EndHourIsFull ? EndHour * 60 : (EndHour * 60) + 30;
        }

        public string GetStartHourString()
        {
            return StartHour.ToString("00");
        }

        public string GetEndHourString()
        {
            return EndHour.ToString("00");
        }

        public int GetHoursCount()
        {
            // Counts the end hour as a row when the range ends at half past. Start 8 and end 17
            // give 9 when full and 10 when not, the same hours as GetEndHour's exclusive bound of
            // 18.
            return (EndHourIsFull ? EndHour - StartHour : (EndHour - StartHour) + 1);
        }
    }
}
