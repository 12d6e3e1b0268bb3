/*
 * Keeps the phone window's view state in sync with the campaign, task, status and phone number the
 * agent works on, and signals every bindable change through OnPropertyChanged. A campaign switch
 * starts in the ActiveCampaign setter: it caches the current task, then
 * moveReceivedCallToNewCampaign either moves an unsaved incoming or manual call into the new
 * campaign through setActiveCampaign and a fresh ActiveTaskViewModel, or undoes it so the normal
 * switch can go on. The ActiveTask setter unhooks and disposes the old task, hooks the new one and
 * picks its first phone number, which then sets ActivePhoneNumberStr and CanCall. _taskPhoneCall,
 * ActiveCallItem and _keepManualCall are shared by these steps, and their order matters. A
 * repeating timer polls the phone's signal level.
 */
using ZENTATRO.HitCall.Data;
using ZENTATRO.HitCall.Mvvm;
using ZENTATRO.HitCall.Net;
using ZENTATRO.HitCall.UI.Classes;
using ZENTATRO.HitCall.UI.Interfaces;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Timers;
using System.Windows;
using System.Windows.Input;

namespace ZENTATRO.HitCall.UI.ViewModels
{
    partial class PhoneWindowViewModel : ViewModelBase
    {
        #region Global variables
        
		//Global services for dialogs and DAO's
        private IDialogService _service;
        private ICampaignExternalDataService _externalDataService;

        
		// Task tab
        private TaskPhoneCall _taskPhoneCall;

		private Timer timer;
		private Timer pingTimer;
		private Timer HangUpTimer;

		private bool offlineMode = false;
		private bool dialAgainWhenPhoneAvailable = false;
		public bool CallStarting = false;
		private Timer timerIdle = null;

		/// <summary>
		/// Raised by BringToFront; whoever subscribes decides how the window is brought forward.
		/// </summary>
		public event EventHandler OnBringToFront;

		private ClosureStatus closureStatus = ClosureStatus.Idle;
		private DateTime closureStartPosition;
		private DateTime closureEndPosition;

        private bool _hasNewSMS = false;
        /// <summary>
        /// Unlike most properties here, setting this raises no PropertyChanged, so bound views do
        /// not see the change until they read it again.
        /// </summary>
        public bool HasNewSMS
        {
            get
            {
                return _hasNewSMS;
            }
            set
            {
                _hasNewSMS = value;
            }
        }
        
        /// <summary>
        /// Raises OnBringToFront with this view model as sender and empty event args; with no
        /// subscriber it does nothing.
        /// </summary>
        public void BringToFront()
        {
            if (OnBringToFront != null)
            {
                OnBringToFront(this, new EventArgs());
            }
        }

        /// <summary>
        /// Restarts or creates the 5000 ms signal-poll timer. A System.Timers.Timer repeats by
        /// default, so once started it fires every 5 seconds on a thread-pool thread until it is
        /// stopped.
        /// </summary>
        public void StartNoSignalTimer()
        {
            // When the timer is already running, Stop then Start restarts the interval, so the
            // next poll is a full 5 seconds away and no second timer is made.
            if (IsNoSignalTimerEnabled()) {
                NoSignalTimer.Stop();
                NoSignalTimer.Start();
                return;
            }
            NoSignalTimer = new Timer();
            NoSignalTimer.Interval = 5000;
            NoSignalTimer.Elapsed += NoSignalTimeEvent;
            NoSignalTimer.Start();
            Log.Instance.WriteLog("NoSignal-timer started");
        }

        /// <summary>
        /// False both when no timer exists and when a timer exists but is stopped.
        /// </summary>
        private bool IsNoSignalTimerEnabled()
        {
            return (NoSignalTimer != null && NoSignalTimer.Enabled);
        }

        /// <summary>
        /// Acts only on a running timer; a timer that exists but is stopped is neither disposed nor
        /// cleared here.
        /// </summary>
        public void StopAndDisposeNoSignalTimer()
        {
            if (IsNoSignalTimerEnabled()) {
                NoSignalTimer.Stop();
                NoSignalTimer.Dispose();
                NoSignalTimer = null;
                Log.Instance.WriteLog("NoSignal-timer stopped and disposed");
            }
        }
        
        /// <summary>
        /// Runs on a timer thread and only asks the phone for its level; nothing in this method
        /// writes SignalLevel.
        /// </summary>
        private void NoSignalTimeEvent(Object sender, ElapsedEventArgs e)
        {
            App.Phone.GetSignalLevel();
        }

        /// <summary>
        /// _forceCallTimer is stopped whenever the contact card tab is hidden.
        /// </summary>
        private PhoneWindowTimer _autoCallEndTimer;
        private PhoneWindowTimer _forceCallTimer;

        /// <summary>
        /// Raises PropertyChanged under its own name on every write, even when the value is the
        /// same.
        /// </summary>
        public bool OpenWorktimeWindowAfterTaskCompletes
        {
            get
            {
                return _openWorktimeWindowAfterTaskCompleted;
            }
            set
            {
                _openWorktimeWindowAfterTaskCompleted = value;
                this.OnPropertyChanged("OpenWorktimeWindowAfterTaskCompletes");
            }
        }
        private bool _openWorktimeWindowAfterTaskCompleted;

        /// <summary>
        /// Currently loaded task that is waiting to be called.
        /// </summary>
        private ListTaskViewModel _pendingTaskForCall = null;

        public VektoriStorage VektoriData { get; set; }
        
        /// <summary>
        /// Read from App.Cache when the view model is created; used here to store call history
        /// items under their campaign when a call is moved.
        /// </summary>
        private CacheControl cacheControl = App.Cache;

        
        private bool _taskIsSaved;

        /// <summary>
        /// Makes HasUnfinishedTasks true only when the stack exists and holds at least one item,
        /// which in turn keeps the ActiveTask setter from undoing a contactless task.
        /// </summary>
        private Stack<CallHistoryItem> _unfinishedTasks;
        public bool HasUnfinishedTasks
        {
            get
            {
                return _unfinishedTasks != null && _unfinishedTasks.Count() > 0;
            }
        }
        
        private IncomingCallData _incomingCallData;
        public bool AutoGetTask { get; set; }

		public BlackListResult BlackCallContact;
		private RingtonePlayer ringtonePlayer;

        private NotificationFile _selectedNotification;

        private Timer NoSignalTimer;
        private Timer _timerUnreadSms = null;

		public bool ProblemWithDevice { get; set; }

        public bool IgnorePopUpButtons { get; set; }

        private bool _fetchingOpenTasks = false;
        /// <summary>
        /// The progress bar is reset only on a false-to-true change; setting true while already
        /// fetching does not reset it, but PropertyChanged is raised on every write.
        /// </summary>
        public bool FetchingOpenTasks
        {
            get
            {
                return this._fetchingOpenTasks;
            }
            set
            {
                if (!this._fetchingOpenTasks && value)
                {
                    ResetProgressBar();
                }
                this._fetchingOpenTasks = value;
                this.OnPropertyChanged("FetchingOpenTasks");
            }
        }

        private SingleSoundPlayer _soundPlayer;
        
        private string _systemModeIndicator;
        public string SystemModeIndicator
        {
            get
            {
                return this._systemModeIndicator;
            }
            set
            {
                this._systemModeIndicator = value;
                this.OnPropertyChanged("SystemModeIndicator");
            }
        }

        private string _subMode;
        public string SubMode
        {
            get
            {
                return this._subMode;
            }
            set
            {
                this._subMode = value;
                this.OnPropertyChanged("SubMode");
            }
        }

        private int _progressBarValue;
        public int ProgressBarValue
        {
            get
            {
                return this._progressBarValue;
            }
            set
            {
                // Equal values return early, so writes that change nothing raise no
                // PropertyChanged; ProgressText and the other guarded setters below follow the
                // same rule.
                if (this._progressBarValue == value)
                    return;
                this._progressBarValue = value;
                this.OnPropertyChanged("ProgressBarValue");
            }
        }

        private string _progressText;
        public string ProgressText
        {
            get
            {
                return this._progressText;
            }
            set
            {
                if (this._progressText == value)
                    return;
                this._progressText = value;
                this.OnPropertyChanged("ProgressText");
            }
        }
        
        #endregion Global variables

        #region Call History Tab

        /// <summary>
        /// While true, ShowCallHistoryTab drops new values; set and cleared through
        /// BuildingCallHistory.
        /// </summary>
        bool _buildingCallHistory;
        bool canViewCallHistory;
        /// <summary>
        /// History item of the call now on the contact card; the ActiveTask setter clears it, and
        /// moveReceivedCallToNewCampaign restores it after the task is replaced.
        /// </summary>
        CallHistoryItem ActiveCallItem = null;

        private CallHistoryViewModel _callHistory;
        public CallHistoryViewModel CallHistory
        {
            get
            {
                return _callHistory;
            }
            set
            {
                if (_callHistory == value)
                    return;
                _callHistory = value;
                this.OnPropertyChanged("CallHistory");
            }
        }

		private AllTasksViewModel _allTasks;
		
		/// <summary>
		/// ActiveCampaign's setter dereferences this, so it must be set before any campaign is
		/// selected.
		/// </summary>
		public AllTasksViewModel AllTasks
        {
            get
            {
                return _allTasks;
            }
            set
            {
                if (_allTasks == value)
                    return;
                _allTasks = value;
                this.OnPropertyChanged("AllTasks");
            }
        }
        #endregion Call History Tab

        #region Contact Card Tab
        bool canViewContactCard;
        public bool CanViewContactCard
        {
            get
            {
                return this.canViewContactCard;
            }
            set
            {
                if (this.canViewContactCard == value)
                    return;
                this.canViewContactCard = value;
                this.OnPropertyChanged("CanViewContactCard");
            }
        }

        bool canOpenMessages;
        public bool CanOpenMessages
        {
            get
            {
                return this.canOpenMessages;
            }
            set
            {
                if (this.canOpenMessages == value)
                    return;
                this.canOpenMessages = value;
                this.OnPropertyChanged("CanOpenMessages");
            }
        }

        bool canChangePhoneNumber;
        public bool CanChangePhoneNumber
        {
            get
            {
                return this.canChangePhoneNumber;
            }
            set
            {
                if (this.canChangePhoneNumber == value)
                    return;
                this.canChangePhoneNumber = value;
                this.OnPropertyChanged("CanChangePhoneNumber");
            }
        }

        bool canChangeStatus;
        public bool CanChangeStatus
        {
            get
            {
                return this.canChangeStatus;
            }
            set
            {
                if (this.canChangeStatus == value)
                    return;
                this.canChangeStatus = value;
                this.OnPropertyChanged("CanChangeStatus");
            }
        }

        bool canChangeCampaign;
        public bool CanChangeCampaign
        {
            get
            {
                return this.canChangeCampaign;
            }
            set
            {
                if (this.canChangeCampaign == value)
                    return;
                this.canChangeCampaign = value;
                this.OnPropertyChanged("CanChangeCampaign");
            }
        }

        ObservableCollection<Status> statuses;
        /// <summary>
        /// The setter replaces the collection, while setActiveCampaign clears and refills the
        /// existing one in place.
        /// </summary>
        public ObservableCollection<Status> Statuses
        {
            get
            {
                return this.statuses;
            }
            set
            {
                this.statuses = value;
                this.OnPropertyChanged("Statuses");
            }
        }
        
        Campaign activeCampaign;
        /// <summary>
        /// No equality check: assigning the same campaign again repeats the caching, closing and
        /// ActiveCampaignChanged steps.
        /// </summary>
        public Campaign ActiveCampaign
        {
            get
            {
                return activeCampaign;
            }
            set
            {
                // Caches first, because moveReceivedCallToNewCampaign may replace or undo the
                // current task.
                cacheCurrentTaskIfNeeded();

                // On true the move has already set the campaign and raised ActiveCampaign through
                // setActiveCampaign, so the rest of this setter is skipped.
                if (moveReceivedCallToNewCampaign(value))
                {
                    return;
                }

                App.DialogService.CloseWindow(ZENTATROWindow.campaigninfowindow);

                activeCampaign = value;

                if (_taskPhoneCall != null)
                {
                    // The call now belongs to a freshly chosen campaign and is no longer treated
                    // as loaded from call history.
                    _taskPhoneCall.FromCallHistory = false;
                }
                

                // With a campaign, both the campaign dropdown and task selection are locked before
                // ActiveCampaignChanged runs; with null, clearing ActiveTask also clears the
                // active phone number.
                if (activeCampaign != null)
                {
                    CanChangeCampaign = false;
                    AllTasks.AllowSelection = false;
                    ActiveCampaignChanged();
                }
                else
                {
                    ActiveTask = null;
                    AllTasks.AllowSelection = false;
                }
                this.OnPropertyChanged("ActiveCampaign");
            }
        }

        /// <summary>
        /// Returns true only when an unsaved call was moved into newCampaign and the caller must
        /// stop; false means either nothing needed moving or the call was undone and the caller
        /// should switch normally. When ActiveTask is set, _taskPhoneCall must be non-null, since
        /// the condition dereferences it.
        /// </summary>
        private bool moveReceivedCallToNewCampaign(Campaign newCampaign)
        {
            // Two cases qualify: an incoming call that did not come from call history, or a manual
            // task with Id 0 whose ActiveCallItem already holds a call.
            if (newCampaign != null && ActiveTask != null &&
                ((_taskPhoneCall.IsIncoming && !_taskPhoneCall.FromCallHistory) || //This has not been saved yet
                (ActiveTask.Task.Id == 0 && this.ActiveCallItem != null && this.ActiveCallItem.Call != null))) //This is a new manual task that has not been saved
            {
                bool transferTask;
                // While the phone is ringing the agent is not asked; the task always follows the
                // new campaign. Otherwise a confirmation dialog decides, and closing it without an
                // answer counts as no.
                if (App.Phone.Status == Telephony.Phone.PhoneStatus.Connecting && App.Phone.IsIncomingCall)
                {
                    Log.Instance.WriteLog("CAMPAIGN CHANGED WHILE CALL ONGOING, CHANGE CAMPAIGN FOR TASK");
                    transferTask = true; //Always change campaign if there is a ongoing call
                }
                else
                {
                    Log.Instance.WriteLog("SHOW TRANSFER TASK TO OTHER CAMPAIGN QUERY");
                    object result = _service.OpenAsDialog(ZENTATROWindow.tasktransferconfirmationwindow);

                    transferTask = result is bool && (bool)result;
                }
                if (transferTask)
                {
                    //Task transfer confirmed, no call. Transfer task to a new campaign
                    
                    Log.Instance.WriteLog("TRANSFER TASK TO OTHER CAMPAIGN " + newCampaign.ToString());

                    //Cache the unfinishedtask and call history item into their respective campaigns
                    ActiveTask.CacheTask(_taskPhoneCall);

                    // Stores the call item under its current campaign before the switch changes
                    // it.
                    cacheControl.Update(this.ActiveCallItem, false);

                    // ActiveTask is replaced below, so the old task is kept here to supply the
                    // contact for the new task.
                    ActiveTaskViewModel tempActiveTask = ActiveTask;
                    CallHistoryItem tempActiveCallItem = this.ActiveCallItem; //If start task menu has been opened this is cleared. Save it to a temp variable before clearing

					// While this flag is set, the ActiveTask setter does not undo or clean up the
					// outgoing contactless task, so the manual call survives the switch. It must
					// be reset once the task is replaced so later task changes undo normally.
					_keepManualCall = true;
					// getTasks is false, so the campaign-changed message carries false. The return
					// value is ignored: if the campaign is missing from Campaigns or already
					// active, the task is still moved.
					setActiveCampaign(newCampaign, false);

					Log.Instance.WriteLog("CAMPAIGN CHANGED " + newCampaign.ToString());

					//New campaign is active now, move call items to new campaign
					Task genTask = new Task();
                    genTask.Id = 0;
                    genTask.Contact = tempActiveTask.Task.Contact;
                    genTask.CampaignId = newCampaign.Id;

						
                    // This assignment disposes the old task and clears ActiveCallItem; because
                    // _keepManualCall is true it does not undo or clean up the old task.
                    ActiveTask = new ActiveTaskViewModel(_service, genTask, newCampaign, false);
                    _keepManualCall = false;

                    // Restores the item cleared by the ActiveTask setter, then points it at the
                    // new campaign and caches it again so it is stored there.
                    this.ActiveCallItem = tempActiveCallItem;
                    this.ActiveCallItem.Campaign = newCampaign;
                    cacheControl.Update(this.ActiveCallItem, false);
              
                    Log.Instance.WriteLog("INCOMING CALL TRANSFERRED TO NEW CAMPAIGN ");

                    //Lock call lists and contact card
                    CanViewCallLists = false;
                    // Setting CanViewCallLists false also clears CanViewCallHistory through its
                    // setter; this line repeats it explicitly.
                    CanViewCallHistory = false;
                    CanUpdateContant = false;
                    return true;
                }
                else
                {
                    Log.Instance.WriteLog("INCOMING CALL DISCARDED, CHANGE CAMPAIGN NORMALLY " + newCampaign.ToString());
                    // Caches again, undoes the current task and starts a fresh TaskPhoneCall, so
                    // the normal campaign change that follows begins with no call state.
                    cacheCurrentTaskIfNeeded();
                    
                    UndoCurrentTask();
                    _taskPhoneCall = new TaskPhoneCall();

                    return false;
                }
            }
            return false;
        }
        /// <summary>
        /// Returns false and changes nothing when campaign is null, already active by Id, or absent
        /// from Campaigns; otherwise it replaces the list entry, sets the campaign, rebuilds
        /// Statuses and notifies colleagues.
        /// </summary>
        public bool setActiveCampaign(Campaign campaign, bool getTasks = false)
        {
            if (campaign == null)
                return false;
            if (activeCampaign != null && activeCampaign.Id == campaign.Id)
            {
                return false;
            }
            // Ends at the index of the last entry with a matching Id; e.g. Campaigns with Ids 3,
            // 7, 9 and campaign Id 7 gives loc 1, so Campaigns[1] is replaced by the passed
            // object.
            int loc = -1;
            foreach (var c in Campaigns)
            {
                if (c.Id.Equals(campaign.Id))
                {
                    loc = Campaigns.IndexOf(c);
                }
            }
            if (loc == -1)
                return false;

            // Unlike the ActiveCampaign setter, which locks the dropdown, this path leaves
            // campaign and status changes enabled.
            CanChangeCampaign = true;
            CanChangeStatus = true;
            Campaigns[loc] = campaign;

            activeCampaign = campaign;
            SetClosureVisibility();

            Console.WriteLine("ActiveCampaign was set to " + activeCampaign.Name);
            this.OnPropertyChanged("ActiveCampaign");
            // Clears through the field and refills through the property, so Statuses must already
            // hold a collection.
            statuses.Clear();

            foreach (Status s in activeCampaign.Statuses)
            {
                // Each status's Enabled flag is recomputed from whether the campaign has orders
                // and bookings active before it is shown.
                s.Enabled = Status.IsStatusEnabled(s, activeCampaign.OrdersActive, activeCampaign.BookingsActive);
                Statuses.Add(s);
            }



            // Reloads the selected history item's stored values from the database with the API
            // key.
            if (this.CallHistory.SelectedCallHistoryItem != null && this.CallHistory.SelectedCallHistoryItem.Item != null)
            {
                this.CallHistory.SelectedCallHistoryItem.Item.loadStoredValues(App.Database, App.API.Key);
            }

            // Receivers read the payload by position: index 0 is the active campaign and index 1
            // is the getTasks flag.
            var campaignChangedArgs = new List<object>
            {
                this.ActiveCampaign,
                getTasks
            };

            AllTasks.CampaignSwitchedFromDropdown = false;
          
			//Notify campaign changes
			base.Mediator.NotifyColleagues<List<Object>>("Aktiivinen kampanja vaihdettiin.", campaignChangedArgs);

            return true;
        }

        private bool _keepManualCall { get; set; }

        ActiveTaskViewModel activeTask = null;
        /// <summary>
        /// Also runs when the same task is assigned: the teardown is skipped, but the log line and
        /// the choice of phone number still happen.
        /// </summary>
        public ActiveTaskViewModel ActiveTask
        {
            get
            {
                return this.activeTask;
            }
            set
            {
                Log.Instance.WriteLog("Change contact card begin");
                if (this.activeTask != value)
                {
                    // Caches while ActiveCallItem still points at the old call, because the next
                    // line clears it.
                    cacheCurrentTaskIfNeeded();
                    ActiveCallItem = null;

                    // A redial time belongs to the previous task, so it is dropped along with it.
                    _currentRedialTime = null;

                    if (this.activeTask != null)
                    {
                        // Unsubscribes before disposing, so later changes on the old task no
                        // longer reach activeTask_PropertyChanged.
                        this.activeTask.PropertyChanged -= this.activeTask_PropertyChanged;
                        this.activeTask.Dispose();

                            // The old task is undone and cleaned up only when its contact Id is 0
                            // or below, no unfinished tasks are stacked and no manual call is
                            // being kept; a task whose contact Id is 42 is left as it is.
                            if (this.activeTask.Task.Contact.Id <= 0 //Do not remove a task that has a contact, keep for later
                                && !this.HasUnfinishedTasks && !_keepManualCall)
                            {
                                UndoCurrentTask();
                                this.activeTask.CleanUp();
                            }
                       
                    }

                    this.activeTask = value;
                    this.OnPropertyChanged("ActiveTask");

                    if (this.activeTask != null)
                    {
                        // Lets a later change to the new task's phone numbers pick the first
                        // number again.
                        this.activeTask.PropertyChanged += this.activeTask_PropertyChanged;
                    }
                }

                if (value != null && value.Task != null)
                {
                    Log.Instance.WriteLog("Contact card changed to task " + value.Task.Id.ToString());
                }
                else
                {
                    Log.Instance.WriteLog("Contact card changed to null");
                }

                // Picks the first available number or null; null empties ActivePhoneNumberStr,
                // which turns CanCall off.
                this.ActivePhonenumber = (this.ActiveTask != null && this.ActiveTask.AvailablePhoneNumbers != null && this.ActiveTask.AvailablePhoneNumbers.Count > 0 ? this.ActiveTask.AvailablePhoneNumbers[0] : null);
            }
        }

        private Status currentStatus;
        /// <summary>
        /// When status changes are locked (canChangeStatus false) the write is dropped with no
        /// notification.
        /// </summary>
        public Status CurrentStatus
        {
            get
            {
                return this.currentStatus;
            }
            set
            {
                if (!canChangeStatus)
                    return;
                this.currentStatus = value;
                if (_taskPhoneCall != null)
                {
                    // The chosen status is copied into the call record, so saving the call stores
                    // it.
                    _taskPhoneCall.Status = currentStatus;
                }
                if (this.ActiveTask != null && this.ActiveTask.AllBookings != null)
                {
                    // Tells the bookings view whether the new status is a booking status.
                    this.ActiveTask.AllBookings.IsBookingStatusChosen = Status.IsBooking(currentStatus);
                }
                hideNotifyMessage();

                base.Mediator.NotifyColleagues<Status>("Lopputulos vaihdettu.", this.currentStatus);

                // A call-request or offer status opens the call-request popup. Other statuses
                // clear the stored request time, which needs _taskPhoneCall to be non-null here; a
                // status whose Action is CallRequest keeps the time even when no popup opens.
                if (Status.IsCallRequestOrOffer(this.currentStatus))
                {
                    openCallRequestPopUpWindow();

                }
                else
                {
                    if(this.currentStatus == null || this.currentStatus.Action != Status.ActionType.CallRequest)
                        _taskPhoneCall.CallRequestDateTime = null;
                }

                if (this.ActiveCallItem != null)
                    this.ActiveCallItem.Call = this._taskPhoneCall;

                this.OnPropertyChanged("CurrentStatus");
                // Makes WPF re-query every command's CanExecute so buttons that depend on the
                // status refresh.
                CommandManager.InvalidateRequerySuggested();
                
            }
        }

        bool canCall = false;
        /// <summary>
        /// The getter also returns false while ModemLost is set, whatever the stored value.
        /// </summary>
        public bool CanCall
        {
            set
            {
                if (this.canCall == value)
                    return;
                
                // While an incoming call is ringing, requests to disable calling are ignored so
                // the call command stays enabled.
                if (value == false && App.Phone.Status == Telephony.Phone.PhoneStatus.Connecting && App.Phone.IsIncomingCall)
                {
                        return;
                }

                // Enabling needs a number made only of digits and the listed separator characters,
                // so null, empty or "abc" is refused, e.g. "040 123-456" passes. An incoming
                // ringing call overrides this rule.
                if (value == true && (activePhoneNumberStr == null || !Regex.IsMatch(activePhoneNumberStr, "^[0-9-/+# ]+$") ))
                {
                    if (App.Phone.Status != Telephony.Phone.PhoneStatus.Connecting || !App.Phone.IsIncomingCall)
                    {
                        return;
                    }

                }

                this.canCall = value;
                this.OnPropertyChanged("CanCall");
                // Assumes _call has been created, since a change to CanCall dereferences it.
                this._call.RaiseCanExecuteChanged();
            }
            get
            {
                return this.canCall && !this.ModemLost;
            }
        }

        bool canUpdateContant;
        /// <summary>
        /// Also raises SaveButtonEnabled, which depends on this flag.
        /// </summary>
        public bool CanUpdateContant
        {
            get
            {
                return canUpdateContant;
            }
            set
            {
                this.canUpdateContant = value;
                this.OnPropertyChanged("CanUpdateContant");
                this.OnPropertyChanged("SaveButtonEnabled");
                CommandManager.InvalidateRequerySuggested();
            }
        }


        private bool _saveIsEnabled;
        public bool SaveIsEnabled
        {
            get
            {
                return _saveIsEnabled;
            }
            set
            {
                _saveIsEnabled = value;
                this.OnPropertyChanged("SaveIsEnabled");
            }
        }

        bool canSave;
        /// <summary>
        /// Each read validates the contact fields against the current status and stops at the first
        /// invalid field; the result is true only when updates are allowed and every field checked
        /// is valid, and with no active task only the update flag counts.
        /// </summary>
        public bool SaveButtonEnabled
        {
            get
            {
                bool valid = true;
                if (ActiveTask != null)
                {
                    foreach (DynamicFormViewModel df in ActiveTask.ContactFields)
                    {
                        df.triggerValidation(this.currentStatus);
                        if (!df.ValidField)
                        {
                            valid = false;
                            break;
                        }
                    }
                }
                return canUpdateContant & valid;
            }
            
        }

        /// <summary>
        /// For a call-request or offer status this bypasses the CurrentStatus setter, so the popup
        /// and the canChangeStatus check are skipped; any other status goes through the setter.
        /// </summary>
        private void setCurrentStatus(Status status, RedialTime time = null)
        {
            if (_taskPhoneCall != null && Status.IsCallRequestOrOffer(status))
            {
                try
                {
                    // With no stored request time the status is cleared instead of set.
                    if (_taskPhoneCall.CallRequestDateTime == null)
                    {
                        currentStatus = null;
                        this.OnPropertyChanged("CurrentStatus");
                        return;
                    }
                    // A stored time of 14:05 gives hour "14" and minute "05" for the RedialTime. A
                    // string that fails to parse is logged by the catch, and the status stays
                    // unchanged.
                    DateTime callRequestTime = DateTime.Parse(_taskPhoneCall.CallRequestDateTime);
                    _currentRedialTime = new RedialTime(callRequestTime, callRequestTime.ToString("HH"), callRequestTime.ToString("mm"), _taskPhoneCall.Comment, _taskPhoneCall.IsPersonalCallRequest);
                    this.currentStatus = status;
                    this.OnPropertyChanged("CurrentStatus");
                    SetRedialNotifyMessage(_currentRedialTime);
                    base.Mediator.NotifyColleagues<Status>("Lopputulos vaihdettu.", this.currentStatus);
                }
                catch (Exception ex)
                {
                    Log.Instance.logException(ex);
                }
            }
            else
            {
                CurrentStatus = status;
            }
        }

        string _callConnectedToolTip;
        public string CallConnectedToolTip
        {
            get
            {
                return _callConnectedToolTip;
            }
            set
            {
                if (_callConnectedToolTip != value)
                {
                    _callConnectedToolTip = value;
                    this.OnPropertyChanged("CallConnectedToolTip");
                }
            }
        }

        Nullable<bool> _callConnected;
        /// <summary>
        /// Three states: null clears the tooltip, true shows the connected text and false the
        /// connecting text; nothing happens when the value does not change.
        /// </summary>
        public Nullable<bool> CallConnected
        {
            get
            {
                return _callConnected;
            }
            set
            {
                if (_callConnected != value)
                {
                    _callConnected = value;
                    if (_callConnected == null)
                    {
                        CallConnectedToolTip = string.Empty;
                    }
                    else if (this._callConnected.Value)
                    {
                        this.CallConnectedToolTip = _service.Lang("lng_connected", null);
                    }
                    else
                    {
                        this.CallConnectedToolTip = _service.Lang("lng_connecting", null);
                    }
                    this.OnPropertyChanged("CallConnected");
                }
            }
        }

        /// <summary>
        /// Showing the tab clears the task list's search filters and sends a refresh request
        /// carrying "redial"; hiding it only notifies.
        /// </summary>
        public bool ShowCallListsTab
        {
            get
            {
                return _showCallListTab;
            }
            set
            {
                if (_showCallListTab == value)
                    return;

                this._showCallListTab = value;
                this.OnPropertyChanged("ShowCallListsTab");
                if ((_showCallListTab))
                {
                    if(AllTasks!=null)
                        AllTasks.ClearSearchFilters();

                    base.Mediator.NotifyColleagues<string>("Halutaan päivittää tehtävälista uudelleen.", "redial");
                }
                
            }
        }

        bool canViewCallLists;
        /// <summary>
        /// Cascades the same value to CanViewCallHistory.
        /// </summary>
        public bool CanViewCallLists
        {
            get
            {
                return this.canViewCallLists;
            }
            set
            {
                if (this.canViewCallLists == value)
                    return;
                this.canViewCallLists = value;
                this.OnPropertyChanged("CanViewCallLists");
                this.CanViewCallHistory = value;
            }
        }

        /// <summary>
        /// While the history is being built the new value is dropped, but PropertyChanged is still
        /// raised, so the view reads back the old value.
        /// </summary>
        public bool ShowCallHistoryTab
        {
            get
            {
                return _showCallHistoryTab;
            }
            set
            {
                if (_showCallHistoryTab == value)
                    return;

                if (!BuildingCallHistory)
                {
                    _showCallHistoryTab = value;
                    if (_showCallHistoryTab == true && this.CallHistory.SelectedCallHistoryItem != null && this.CallHistory.SelectedCallHistoryItem.Item != null)
                    {
                        this.CallHistory.SelectedCallHistoryItem.Item.loadStoredValues(App.Database, App.API.Key);
                    }
                }
                this.OnPropertyChanged("ShowCallHistoryTab");
            }
        }

        public bool ShowContactCardTab
        {
            get
            {
                return _showContactCardTab;
            }
            // Hiding the tab stops the force-call timer if one exists.
            set
            {
                if (_showContactCardTab == value)
                    return;

                this._showContactCardTab = value;
                if (!_showContactCardTab && _forceCallTimer != null)
                {
                    _forceCallTimer.Stop();
                }
                this.OnPropertyChanged("ShowContactCardTab");
            }
        }
        /// <summary>
        /// True disables history viewing, shows the building text and hides the progress bar; false
        /// re-enables viewing and clears the text. Neither branch raises PropertyChanged for this
        /// property itself.
        /// </summary>
        public bool BuildingCallHistory
        {
            get
            {
                return _buildingCallHistory;
            }
            set
            {
                if (value == true)
                {
                    this.CanViewCallHistory = false;
                    this.RequestProcessing = _service.Lang("lng_buildingcallhistory", null);
                    _buildingCallHistory = value;
                    this.ProgressBarVisibility = Visibility.Hidden;
                }
                else
                {
                    _buildingCallHistory = value;
                    CanViewCallHistory = true;
                    this.RequestProcessing = null;
                }
            }
        }

        public bool CanViewCallHistory {

            get
            {
                return this.canViewCallHistory;
            }
            set
            {
                if (this.canViewCallHistory == value)
                    return;
                this.canViewCallHistory = value;
                this.OnPropertyChanged("CanViewCallHistory");
            }
        }

		private CampaignList campaigns;
		public CampaignList Campaigns
        {
            get
            {
                return this.campaigns;
            }
            set
            {
                campaigns = value;
                this.OnPropertyChanged("Campaigns");
            }
        }
        #endregion Contact Card Tab

        #region Ringtone & NotifyMessage Tab
        /// <summary>
        /// Set by setCurrentStatus from the stored call-request time and cleared by the ActiveTask
        /// setter.
        /// </summary>
        public RedialTime _currentRedialTime = null;
        private NotifyWithMessageViewModel _notifyMessage;
        private NotifyWithMessageViewModel _warningMessage;
        #endregion Ringtone & NotifyMessage Tab
        #region Common properties

        string activePhoneNumberStr;
        /// <summary>
        /// Every write also raises HasActiveNumber, recomputes CanCall with the same number
        /// pattern, and marks the number as preset only when it equals the Phone of one of the
        /// active task's numbers.
        /// </summary>
        public string ActivePhoneNumberStr
        {
            get
            {
                return this.activePhoneNumberStr;
            }
            set
            {
                this.activePhoneNumberStr = value;
                this.OnPropertyChanged("ActivePhoneNumberStr");
                this.OnPropertyChanged("HasActiveNumber");
                this.CanCall = activePhoneNumberStr != null && Regex.IsMatch(activePhoneNumberStr, "^[0-9-/+# ]+$");
				
				ActivePhoneNumberIsPreset = false;
				// E.g. with available numbers "0401" and "0402", entering "0401" sets preset true
				// and "0403" leaves it false.
				if (value != null && ActiveTask != null && (from p in ActiveTask.AvailablePhoneNumbers where p.Phone == activePhoneNumberStr select p).ToList().Count > 0)
                {
                    ActivePhoneNumberIsPreset = true;
                }
			}
        }

        ContactPhone activePhoneNumber;
        public ContactPhone ActivePhonenumber
        {
            get
            {
                return this.activePhoneNumber;
            }
            // A non-null number copies its phone string and not-in-use flag. Null empties the
            // string, which turns CanCall off, and sets the invalid flag through the field, so no
            // IsActiveNumberInvalid notification is raised.
            set
            {
                this.activePhoneNumber = value;
                this.OnPropertyChanged("ActivePhonenumber");
                if (this.ActivePhonenumber != null)
                {
                    this.ActivePhoneNumberStr = value.Phone;
                    this.IsActiveNumberInvalid = value.NumberNotInUse;
                }
                else
                {
                    this.ActivePhoneNumberStr = string.Empty;
                    this.isActiveNumberInvalid = true;
                }
            }
        }

        bool activePhoneNumberIsPreset;
        public bool ActivePhoneNumberIsPreset
        {
            get
            {
                return activePhoneNumberIsPreset;
            }
            set
            {
                this.activePhoneNumberIsPreset = value;
                this.OnPropertyChanged("ActivePhoneNumberIsPreset");
            }
        }

        bool isActiveNumberInvalid = false;
        public bool IsActiveNumberInvalid
        {
            get
            {
                return isActiveNumberInvalid;
            }
            set
            {
                this.isActiveNumberInvalid = value;
                this.OnPropertyChanged("IsActiveNumberInvalid");
            }
        }

        private string workingTime;
        public string WorkTime
        {
            get
            {
                return workingTime;
            }
            set
            {
                workingTime = value;
                this.OnPropertyChanged("WorkTime");
            }
        }

        bool _hasNewMessages = false;
        public bool HasNewMessages
        {
            get
            {
                return this._hasNewMessages;
            }
            set
            {
                this._hasNewMessages = value;
                this.OnPropertyChanged("HasNewMessages");
            }
        }

        string _newMessageCount;
        /// <summary>
        /// The getter wraps the count in parentheses, e.g. "3" gives "(3)", and gives an empty
        /// string when none is stored.
        /// </summary>
        public string NewMessageCount
        {
            get
            {
                if (!String.IsNullOrEmpty(_newMessageCount))
                    return string.Format("({0})", this._newMessageCount);

                return string.Empty;
            }
            set
            {
                if (this._newMessageCount == value)
                    return;

                this._newMessageCount = value;
                this.OnPropertyChanged("NewMessageCount");
                int count = 0;
                // Empty or null gives count 0, so HasNewMessages becomes false; "3" sets it true
                // and "0" false; a non-numeric string leaves HasNewMessages unchanged.
                if (String.IsNullOrEmpty(_newMessageCount) || Int32.TryParse(value, out count))
                {
                    if (count > 0)
                    {
                        HasNewMessages = true;
                    }
                    else
                        HasNewMessages = false;
                }
            }
        }
       
        /// <summary>
        /// Has no setter of its own; ActivePhoneNumberStr raises its change notification.
        /// </summary>
        public bool HasActiveNumber
        {
            get
            {
                return !string.IsNullOrEmpty(this.ActivePhoneNumberStr);
            }
        }

        int signalLevel;
        /// <summary>
        /// Polled by the NoSignal timer; this setter always notifies, even for the same level.
        /// </summary>
        public int SignalLevel
        {
            get
            {
                return this.signalLevel;
            }
            set
            {
                this.signalLevel = value;
                this.OnPropertyChanged("SignalLevel");
            }
        }

        string signalInfo;
        public string SignalInfo
        {
            get
            {
                return this.signalInfo;
            }
            set
            {
                this.signalInfo = value;
                this.OnPropertyChanged("SignalInfo");
            }
        }

        private bool _callEndedByTimer = false;
        private bool _callEndedByUser = false;

        string callCommand;
        string callStatus;
        string callDuration;
        bool _autoCallIsEnabled;
        bool _enableAutoCall;

        string _callNotification;
        private bool _recordingClosure;
        private string _closureButtonText;
        private RelayCommand _closureButton;
        private bool _closureButtonEnabled;
        private Visibility _closureVisibility;
        
        private RelayCommand _selectedCampaignChangedByUser;
        private RelayCommand _contactCardTabLostFocus;
        private RelayCommand _contactCardTabGotFocus;

        private RelayCommand _call;
        private RelayCommand _setSelectedNumberValidity;
		private NamedPipe _namedPipeData;
		private RelayCommand _autoCallCommand;

        string _requestProcessing;

        private Visibility _progressBarVisibility;
        private Timer statusMessageTimer;
        
        private RelayCommand _endTask;
        private RelayCommand _updateTask;
        private RelayCommand _logOut;
        private RelayCommand _showCampaignInfo;
        private RelayCommand _openGuidesWindow;
        private RelayCommand _showWorktimeView;
		private RelayCommand _openMessagesView;
        private RelayCommand _openSettingsView;
        private RelayCommand _openUserSummaryView;
        private RelayCommand _openNumpad;
        private RelayCommand _openCallRequests;
        string _callRequestCount;

        private bool _modemLost;

        private RelayCommand _setMute;

        bool _isVolumeSliderActive = false;
        
        private RelayCommand _volumeMouseLeave;
        private RelayCommand _volumeMouseEnter;

        float _volume;
        bool _isMuted;
        bool _doGetTasks;

        List<RequestSentEventArgs> ongoingApiRequests;
        private int? _selectedOutDevice;
        private CallHistoryItem _incomingCallItem;

        #endregion Common properties

		#region Event handlers

        /// <summary>
        /// Reacts only to AvailablePhoneNumbers: it resets the active number to the first entry, or
        /// null when the list is empty, which also overwrites any number entered by hand.
        /// </summary>
        void activeTask_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "AvailablePhoneNumbers")
            {
                ActiveTaskViewModel taskModel = sender as ActiveTaskViewModel;
                this.ActivePhonenumber = (taskModel.AvailablePhoneNumbers != null && taskModel.AvailablePhoneNumbers.Count > 0 ? taskModel.AvailablePhoneNumbers[0] : null);
            }
        }
        #endregion Event handlers

	}
}
