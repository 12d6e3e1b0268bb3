/*
 * Worktime limits read from JSON. DailyWorkingTime is nullable, so an absent value stays null
 * instead of becoming zero.
 */
using ZENTATRO.HitCall.Database;
using Newtonsoft.Json;

namespace ZENTATRO.HitCall.Data
{
    public class UserWorktimeSettings
    {
        [JsonProperty("daily_working_time")]
        public int? DailyWorkingTime;
        
        [JsonProperty("overtime_allowed")]
        public int OvertimeAllowed;
    }
}
