/*
 * Holds a user's account data as read from JSON and produces Activity records for the user's state
 * changes. ApiKey and WorkTimeStatuses are mapped to the snake_case keys "api_key" and
 * "work_time_statuses", Role is read through TolerantEnumConverter, and the other public fields
 * and properties bind by their own names. Each activity method builds a new Activity with a single
 * ActivityStates value; the two worktime methods also attach the given status and set its IsActive
 * flag.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ZENTATRO.HitCall.Data
{
    public class User : IApplicationActivity
    {
        [JsonConverter(typeof(ZENTATRO.HitCall.Data.TolerantEnumConverter))]
        public enum UserRole
        {
            Agent, Manager, Admin, Superadmin, Unknown
        }
        public int Id;
        private string _name;

        public string Name {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }
        public string Email;
        public string Locale;
        public VoIPUser VoIPUserInfo;
        [JsonProperty("api_key")]
        public string ApiKey;
        public UserRole Role;
        public DateTime LoginExpires;
        public int? IdleTime { get; set; }
        [JsonProperty("work_time_statuses")]
        public WorktimeStatus[] WorkTimeStatuses;
        public List<UserWorktimeHistory> WorktimeHistory;
        public UserWorktimeSettings WorktimeSettings;
        public bool SmsEnabled { get; set; }
        public bool BookingEnabled { get; set; }
        public string Domain { get; set; }
        public string AccessToken { get; set; }

        
        public Activity Login()
        {
            return new Activity(ActivityStates.Login);
        }

        public Activity LogOut()
        {
            return new Activity(ActivityStates.Logout);
        }

        public Activity TaskAssigned()
        {
            return new Activity(ActivityStates.ViewingTask);
        }

        /// <summary>
        /// Produces the same ViewingTask state as TaskAssigned, so the resulting Activity doesn't
        /// tell assignment from completion.
        /// </summary>
        public Activity TaskCompleted()
        {
            return new Activity(ActivityStates.ViewingTask);
        }

        public Activity Worktime(WorktimeStatus status)
        {
            Activity a = new Activity(ActivityStates.Worktime);
            // Worktime and WorktimeEnd build the same Worktime state and differ only in the
            // IsActive value written to the status attached to the Activity.
            a.Status = status;
            a.Status.IsActive = true;
            return a;
        }
        public Activity WorktimeEnd(WorktimeStatus status)
        {
            Activity a = new Activity(ActivityStates.Worktime);
            a.Status = status;
            a.Status.IsActive = false;
            return a;
        }

        /// <summary>
        /// Same OutgoingCall state as OutgoingCall(); IncomingCallEnd likewise gives the same state
        /// as IncomingCall.
        /// </summary>
        public Activity OutgoingCallEnd()
        {
            return new Activity(ActivityStates.OutgoingCall);
        }

        public Activity OutgoingCall()
        {
            return new Activity(ActivityStates.OutgoingCall);
        }

        public Activity IncomingCallEnd()
        {
            return new Activity(ActivityStates.IncomingCall);
        }


        public Activity IncomingCall()
        {
            return new Activity(ActivityStates.IncomingCall);
        }
    }
}
