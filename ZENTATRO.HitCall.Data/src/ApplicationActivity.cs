/*
 * Tracks timed activities, at most one per state, in a list held by a singleton.
 * InitializeApplicationActivity must run first, because Instance throws until then. Each later
 * call replaces the singleton and drops the stored activities. Start replaces any activity of the
 * same state. End finds the stored one of that state, copies its start onto the given activity,
 * stamps end and duration, and swaps it into that slot.
 */
using System;
using System.Collections.Generic;

namespace ZENTATRO.HitCall.Data
{
    public class Activity
    {
        public ActivityStates State;

        public DateTime StartTime;

        public DateTime EndTime;

        public int Duration;

        public WorktimeStatus Status;


        /// <summary>
        /// Start and end both begin at now, so an activity never passed through Ready keeps a zero
        /// duration.
        /// </summary>
        public Activity(ActivityStates state)
        {
            EndTime = StartTime = DateTime.Now;
            Duration = 0;
            State = state;
        }

        /// <summary>
        /// Takes the start time of a stored activity of the same state, ends now and keeps whole
        /// seconds, truncated: a start 90.7 seconds ago gives Duration 90. With a different state
        /// nothing changes.
        /// </summary>
        public Activity Ready(Activity started)
        {
            if (started.State == this.State)
            {
                StartTime = started.StartTime;
                EndTime = DateTime.Now;
                Duration = (int)EndTime.Subtract(StartTime).TotalSeconds;
            }

            return this;
        }
    }

	public class ApplicationActivity
	{
		private static ApplicationActivity instance;
        private IApplicationActivity worker;

        public IApplicationActivity Worker {
            get { return worker; }
        }

        List<Activity> activities;

        private ApplicationActivity(IApplicationActivity worker)
        {
            this.worker = worker;
            activities = new List<Activity>();
        }

        public static ApplicationActivity InitializeApplicationActivity(IApplicationActivity worker)
        {
            instance = new ApplicationActivity(worker);
            return instance;
        }

		public static ApplicationActivity Instance
		{
			get
			{		
				// Instance must not be read before InitializeApplicationActivity has run.
				if (instance == null) throw new Exception("Not initalized!");
				
				return instance;
			}
		}

        /// <summary>
        /// Returns the first activity with the given state, or null if none is stored.
        /// </summary>
        public Activity GetByState(ActivityStates state)
        {
            foreach (Activity activity in activities)
            {
                if (activity.State == state) {
                    return activity;
                }
            }

            return null;
        }

        /// <summary>
        /// If no stored activity has EndTask's state, EndTask comes back untouched and the list is
        /// unchanged.
        /// </summary>
        public Activity End(Activity EndTask)
        {
            bool end = false;
            int index = 0;
            int _end_index = 0;

            foreach (var activity in activities)
            {
                if (activity.State == EndTask.State)
                {
                    EndTask = EndTask.Ready(activity);
                    end = true;
                    _end_index = index;
                }

                index++;
            }

            if (end)
            {
                activities[_end_index] = EndTask;
            }
   
            return EndTask;
        }

        public void Start(Activity StartTask)
        {
            DeleteByState(StartTask.State);
            activities.Add(StartTask);
        }

        /// <summary>
        /// Static and null-tolerant: returns false before initialization, when the worker is not a
        /// User, or when its Id is zero or negative.
        /// </summary>
        public static bool IsUserLogged()
        {
            bool logged = false;

            if (instance != null)
            {
                var user = instance.Worker as User;
                if (user != null && user.Id > 0)
                {
                    logged = true;
                }
            }

            return logged;
        }

        /// <summary>
        /// The removal waits until after the loop, since changing a List while enumerating it
        /// throws.
        /// </summary>
        public void DeleteByState(ActivityStates DeleteState)
        {
            Activity delete_task = null;
            int index = 0;
            int _delete_index = 0;

            foreach (var activity in activities)
            {
                if (activity.State == DeleteState)
                {
                    delete_task = activity;
                    _delete_index = index;
                }

                index++;
            }

            if (delete_task != null) {
                activities.RemoveAt(_delete_index);
            }
        }
	}
}
