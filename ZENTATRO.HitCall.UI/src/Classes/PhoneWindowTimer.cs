/*
 * Counts down a fixed number of timer ticks and reports each one, with the remaining count and a
 * localized message, through its own Elapsed event, which hides the base timer's event. Start
 * resets the count and subscribes the tick handler; each base tick decrements the count and raises
 * the event. At zero the timer stops, raising a final notification with Stopped set, and starts
 * again when repeat is on.
 */
using ZENTATRO.HitCall.Mvvm;
using System.Timers;
namespace ZENTATRO.HitCall.UI.Classes
{
    internal class PhoneWindowTimer : Timer
    {
        #region Eventhandlers

        public delegate void PhoneWindowTimerEventHandler(object sender, PhoneWindowTimerEventArgs e);
        /// <summary>
        /// Handlers added through a PhoneWindowTimer reference get this event; code that holds the
        /// object as a Timer still sees the base Elapsed event.
        /// </summary>
        public new event PhoneWindowTimerEventHandler Elapsed;
        #endregion

        #region Variables

        public enum TimerType
        {
            ForceCallTimer,
            AutoCallEndTimer
        }
        private IDialogService _service;
        private TimerType myType;
        private bool repeat;
        private int tickCount;
        private int ticksRemaining;
        private bool disposed;

        #endregion

        #region Constructor

        /// <summary>
        /// interval is the tick length in milliseconds passed to the base timer. Example: tickCount
        /// 5 with interval 1000 reports 4, 3, 2, 1 and 0 over about five seconds, then stops.
        /// </summary>
        public PhoneWindowTimer(IDialogService service, TimerType type, int tickCount, int interval = 1000, bool repeat = false) : base(interval)
        {
            this._service = service;
            this.myType = type;
            this.repeat = repeat;
            this.tickCount = tickCount;
        }
        #endregion

        #region Methodes

        /// <summary>
        /// The handler is subscribed on every Start and unsubscribed only in Stop. Calling Start
        /// twice without Stop in between would subscribe it twice, and each base tick would then
        /// count down twice.
        /// </summary>
        public new void Start()
        {
            ticksRemaining = tickCount;
            base.Elapsed += PhoneWindowTimer_Elapsed;
            base.Start();
        }

        /// <summary>
        /// The final notification, with Stopped true and the current count, is raised before
        /// unsubscribing. Dispose also calls Stop, so disposing raises it too.
        /// </summary>
        public new void Stop()
        {
            PhoneWindowTimerEventArgs e = new PhoneWindowTimerEventArgs();
            e.Stopped = true;
            e.TicksRemaining = ticksRemaining;
            e.Message = string.Empty;
            OnElapsed(e);

            base.Elapsed -= PhoneWindowTimer_Elapsed;
            base.Stop();
        }

        /// <summary>
        /// The base timer raises this on a thread-pool thread unless a SynchronizingObject is set,
        /// so handlers of this Elapsed event run there as well.
        /// </summary>
        private void PhoneWindowTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            ticksRemaining--;
            PhoneWindowTimerEventArgs myEventArgs = new PhoneWindowTimerEventArgs();
            myEventArgs.TicksRemaining = ticksRemaining;
            // The localized format string gets the remaining count as its first argument.
            switch (myType)
            {
                case TimerType.ForceCallTimer:
                    myEventArgs.Message = string.Format(_service.Lang("lng_numberwillbecalledautomatically", null),
                        ticksRemaining);
                    break;
                case TimerType.AutoCallEndTimer:
                    myEventArgs.Message = string.Format(_service.Lang("lng_callautoendnotify", null), ticksRemaining);
                    break;
            }
            OnElapsed(myEventArgs);

            // The countdown ends only on exactly zero, so tickCount must be positive for the timer
            // to stop on its own.
            if (ticksRemaining == 0)
            {
                Stop();
                if (repeat)
                {
                    ticksRemaining = tickCount;
                    // Start sets the count back to tickCount itself and subscribes the handler
                    // again after Stop removed it.
                    Start();
                }
            }
        }

        /// <summary>
        /// The disposed flag makes a second Dispose do nothing. Only the disposing path stops the
        /// countdown and disposes the base timer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposed) return;

            if (disposing)
            {
                this.Stop();
                base.Dispose(true);
            }
            disposed = true;
        }

        protected virtual void OnElapsed(PhoneWindowTimerEventArgs e)
        {
            if (Elapsed != null)
                Elapsed(this, e);
        }
        #endregion
    }

    /// <summary>
    /// A plain data holder for the custom event; it does not derive from EventArgs.
    /// </summary>
    public class PhoneWindowTimerEventArgs
    {
        public bool Stopped;
        public int TicksRemaining;
        public string Message;
    }
}
