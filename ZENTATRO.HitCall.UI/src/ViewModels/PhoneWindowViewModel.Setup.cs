/*
 * Sets up the view model behind the main phone window. The constructor subscribes to phone events
 * (with GSM or VoIP extras), API request events and system session events, starts the periodic
 * timers, and begins loading campaigns and call history. It then starts the login activity and the
 * idle timer. Call history is built on a background thread, and the API request queue only starts
 * processing once that build ends. The API request handlers share the ongoingApiRequests list and
 * statusMessageTimer to drive the RequestProcessing text and the progress bar. The ringtone and
 * notification players are created later, when the window reports it has loaded.
 */
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using Newtonsoft.Json;
using ZENTATRO.HitCall.Data;
using ZENTATRO.HitCall.Mvvm;
using ZENTATRO.HitCall.Net;
using ZENTATRO.HitCall.Telephony;
using ZENTATRO.HitCall.UI.Classes;
using ZENTATRO.HitCall.UI.Services;
using ZENTATRO.HitCall.UI.Views;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Timers = System.Timers;

namespace ZENTATRO.HitCall.UI.ViewModels
{
    /// <summary>
    /// ViewModel for the PhoneWindow View, which contains the primary user interface
    /// </summary>
    internal partial class PhoneWindowViewModel : ViewModelBase
    {
        #region Private fields

        private bool _showCallListTab = true;
        private bool _showCallHistoryTab = true;
        private bool _showContactCardTab = true;

        /// <summary>
        /// Signalled when logout has completed while shutting down
        /// </summary>
        private ManualResetEvent shutdownEvent = new ManualResetEvent(false);

        /// <summary>
        /// Period of statusMessageTimer in milliseconds. It is also the delay before
        /// RequestProcessing is cleared after the last tracked request completes, so the final
        /// status text stays visible for about one second.
        /// </summary>
        private int statusMessageTimerInterval = 1000;

        /// <summary>
        /// URLs matched exactly against the request Url. API_RequestSent and API_RequestComplete
        /// return early for these, so they never enter ongoingApiRequests and never change the
        /// status text or progress bar.
        /// </summary>
        private List<string> ignoredRequests = new List<string>
        {
            "save_task/", "ping/", "insert_user_activity/",
            "update_user_activity/", "release_locked_tasks/",
            "get_messages/", "get_unread_messages/",
            "get_unread_message_count/", "query_contact/"
        };

        /// <summary>
        /// URLs whose failure is not treated as a server error. A failed completion only removes
        /// the request from tracking and clears the loading text, instead of showing the error text
        /// and dropping every tracked request.
        /// </summary>
        private List<string> nonFatalRequests = new List<string>
        {
            "get_task/", "get_tasks/"
        };

        private ManualResetEvent syncEvent = new ManualResetEvent(false);

        #endregion Private fields

        #region Public constructor

        /// <summary>
        /// Construct the PhoneWindowViewModel
        /// </summary>
        /// <param name="srv">The dialogService class as parameter</param> 
        public PhoneWindowViewModel(IDialogService srv)
        {
            _service = srv;

            _autoCallEndTimer = new PhoneWindowTimer(_service, PhoneWindowTimer.TimerType.AutoCallEndTimer, 30);
            _autoCallEndTimer.Elapsed += AutoCallEndTimer_Elapsed;
            _forceCallTimer = new PhoneWindowTimer(_service, PhoneWindowTimer.TimerType.ForceCallTimer, 5);
            _forceCallTimer.Elapsed += ForceCallTimer_Elapsed;

            // Lets a Windows logoff or shutdown run the logout sequence in
            // SystemEvents_SessionEnding before the process is torn down.
            SystemEvents.SessionEnding += SystemEvents_SessionEnding;

            // The pipe is started inside the constructor, so requests can reach
            // namedPipeData_OnRequest before the window has finished loading.
            _namedPipeData = new NamedPipe(NamedPipe.NameTypes.EnsureNoMultiClients);
            _namedPipeData.OnRequest += new NamedPipe.Request(namedPipeData_OnRequest);
            _namedPipeData.Start();

            _taskPhoneCall = new TaskPhoneCall();

            Campaigns = new CampaignList();
            Statuses = new ObservableCollection<Status>();
            AllTasks = new AllTasksViewModel(_service, this);
            AllTasks.TaskChanging += AllTasks_TaskChanging;

            CallCommand = "lng_call";

            SetClosureText(null);

            ShowContactCardTab = false;
            CanViewContactCard = false;

            CanViewCallLists = true;
            ShowCallListsTab = true;

            ShowCallHistoryTab = false;
            CanViewCallHistory = true;

            _taskIsSaved = true;
            CanOpenMessages = true;

            _incomingCallData = new IncomingCallData();

            // When the storage raises StorageReady, VektoriData_StorageReady loads campaigns and
            // builds call history. This is the same work the constructor does itself when it does
            // not take the external data path.
            VektoriData = new VektoriStorage();
            VektoriData.StorageReady += VektoriData_StorageReady;
            _externalDataService = new CampaignExternalDataService(App.API, VektoriData, ApplicationActivity.Instance.Worker as User, Log.Instance);

            _unfinishedTasks = new Stack<CallHistoryItem>();

            CallCommand = "lng_call";

            // Hide the notifying message border.
            hideNotifyMessage();

            // Autocall is disabled on startup.
            SetAutoCall(false);

            // The cache control is keyed by the current API key. It is cleared further down only
            // when an Internet connection check succeeds.
            cacheControl = new CacheControl(App.Database, App.API.Key);

            // Online, every phone event is wired and autocall is enabled. Offline, only
            // StatusChanged is subscribed and the mode indicator shows "Offline".
            if (App.Phone.IsOnline)
            {
                // Autocall is enabled.
                AutoCallIsEnabled = true;

                // The same "show_sms_message_popup" setting also decides whether the unread-SMS
                // timer is started, and it is rechecked on each tick of that timer.
                App.Phone.ShowSmsMessages = App.Settings.UsingSetting("show_sms_message_popup", "1");

                // Any exception here is shown in a message box and construction carries on.
                // Subscriptions made before the throw stay in place, and the later steps in this
                // block (volume read, signal level query) are skipped.
                try
                {
                    // Set up callbacks.
                    App.Phone.SignalLevelChanged += new PhoneEventHandler(phone_SignalLevelChanged);
                    App.Phone.StatusChanged += new PhoneEventHandler(phone_StatusChanged);
                    App.Phone.CallEnded += new PhoneCallEndedEventHandler(phone_CallEnded);
                    App.Phone.IncomingCall += new PhoneIncomingCallEventHandler(IncomingCall);
                    App.Phone.PinChanged += new PinChangedHandler(Phone_PinChanged);
                    App.Phone.VolumeChanged += Phone_VolumeChanged;
                    App.Phone.WaitingCallPending += new PhoneWaitingCallPendingEventHandler(Phone_WaitingCallPending);
                    App.Phone.ModeChanged += new PhoneModeChangedEventHandler(Phone_ModeChanged);
                    App.Phone.SmsIncoming += new SmsMessageEventHandler(Phone_SmsIncoming);
                    App.Phone.SmsDetected += new PhoneEventHandler(Phone_SmsDetected);
                    App.Phone.SmsListing += Phone_SmsListing;
                    App.Phone.AudioFailed += Phone_AudioFailed;

                    Volume = App.Phone.GetVolume(null);

                    // App.Phone is treated as either GSMPhone or VoIPPhone. If it is not a GSM
                    // phone and also not a VoIPPhone, the cast throws and the catch below shows
                    // the message.
                    if (App.IsGSMPhone())
                    {
                        ((GSMPhone)App.Phone).DataReceived += new PhoneEventHandler(phone_DataReceived);
                        ((GSMPhone)App.Phone).AddExceptionHandler(new PhoneATExceptionHandler(phone_Exception));
                    }
                    else
                    {
                        ((VoIPPhone)App.Phone).VoipErrorReceived += voip_ErrorReceived;

                        SystemModeIndicator = "VoIP";
                        SignalLevel = 20; // Set some valid value, VoIP phone doesn't set this normally.
                    }

                    // Trigger updates of OperatorName and SystemModeIndicator.
                    App.Phone.GetSignalLevel();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
            else
            {
                // Autocall is disabled.
                AutoCallIsEnabled = false;

                // We still need a callback in offline mode.
                App.Phone.StatusChanged += new PhoneEventHandler(phone_StatusChanged);

                SystemModeIndicator = "Offline";
            }

            // If Internet connection is available, clear cache.
            if (App.Phone.CheckInternetConnection())
            {
                cacheControl.ClearCache();
            }

            CreateMediatorListeners();
            // With an access token and an external data service, campaign data is fetched through
            // that service. Otherwise campaigns are loaded and call history is built here
            // directly.
            if (!string.IsNullOrEmpty((ApplicationActivity.Instance.Worker as User).AccessToken) && _externalDataService != null)
            {
                _externalDataService.GetCampaignExternalData();
            }
            else
            {
                GetCampaigns();
                CallHistory = new CallHistoryViewModel(_service, this);

                // While this background build runs, BuildingCallHistory blocks RequestProcessing
                // updates. The API request queue only begins processing once the build finishes.
                BuildCallHistoryInBackground();
            }

            checkMessages();

            // Create timer with 1sec interval for keeping track of the time.
            timer = new Timers.Timer();
            timer.Interval = 1000;
            timer.Elapsed += TimerTick;
            timer.Start();

            // Create timer with 3 min interval for pinging the server.
            pingTimer = new Timers.Timer();
            // 3 × 60 × 1000 = 180000 ms. StopConnections and StartConnection stop and restart this
            // timer together with the request queues.
            pingTimer.Interval = (3 * 60 * 1000);
            pingTimer.Elapsed += TimerTickCheckMessages;
            pingTimer.Start();

            // Trigger the HangUpTimer to update the tasks status in the server in case of disconnection.
            HangUpTimer = new Timers.Timer();
            // Only created and configured here, with a 3000 ms interval. This constructor does not
            // start it.
            HangUpTimer.Interval = 3000;
            HangUpTimer.Elapsed += HangUpTimer_Elapsed;

            Activity loginActivity = ApplicationActivity.Instance.Worker.Login();
            ApplicationActivity.Instance.Start(loginActivity);

            if (App.Phone.IsOnline)
            {
                // Sets Timer which will start noSignalAvailable timer.
                StartNoSignalTimer();

                _timerUnreadSms = new Timers.Timer();
                // 5 × 60 × 1000 = 300000 ms. The timer exists only when the phone is online, and
                // it starts only when SMS popups are enabled in settings.
                _timerUnreadSms.Interval = (5 * 60 * 1000);

                // Create timer with 5 min interval for checking unread SMS messages.
                _timerUnreadSms.Elapsed += _timerUnreadSms_Elapsed;
                
                if (App.Settings.UsingSetting("show_sms_message_popup", "1"))
                {
                    _timerUnreadSms.Start();
                }
            }

            App.API.RequestSent += API_RequestSent;
            App.API.RequestComplete += API_RequestComplete;
            App.API.OnProgress += API_OnProgress;

            // Created stopped. API_RequestSent starts it when the first tracked request enters an
            // empty ongoingApiRequests list, and API_RequestComplete stops it when the list
            // empties or on a fatal failure.
            statusMessageTimer = new Timers.Timer();
            ongoingApiRequests = new List<RequestSentEventArgs>();
            statusMessageTimer.Interval = statusMessageTimerInterval;
            statusMessageTimer.Elapsed += statusMessageTimer_Elapsed;

            App.API.RequestFailLimit += API_RequestFailLimit;

            if (App.Phone.IsOnline)
            {
                GetCurrentNetworkSettings();

                // Device names come from settings. A failure to apply them is logged and does not
                // stop construction.
                string selectedOutputDevice = App.Settings["selected_out_device_name"];
                string selectedInputDevice = App.Settings["selected_in_device_name"];

                try
                {
                    App.Phone.SetSelectedDevices(selectedOutputDevice, selectedInputDevice);
                }
                catch (Exception ex)
                {
                    Log.Instance.WriteLog("Failed to set selected devices");
                    Log.Instance.logException(ex);
                }
            }

            // Initialize last user activity time in order to elapse idle timer and keep report timedata as usual.
            StartIdleTimer();
        }

        /// <summary>
        /// Runs when the storage signals readiness. It performs the same campaign load and call
        /// history build as the constructor's non-external branch.
        /// </summary>
        private void VektoriData_StorageReady(object sender, EventArgs e)
        {
            GetCampaigns();

            CallHistory = new CallHistoryViewModel(_service, this);
            BuildCallHistoryInBackground();
        }

        /// <summary>
        /// Dispatcher.Invoke runs the dialog opening on the UI thread, and the phone thread raising
        /// this event waits until that delegate returns.
        /// </summary>
        private void Phone_AudioFailed(object sender)
        {
            // only way to get audio failure is getting the failure albeit accompanied by retry notification ~10s later.
            // thus skip showing incomingcall window and show defect message if there is fair chance the audio is failing.
            // exception to this is the waiting call, whose retry will prevent hang to occur. Cannot assume whether the current call is the waiting call or not.
            System.Windows.Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                _service.OpenAsDialog(ZENTATROWindow.AudioFailed);
            }));
        }

        /// <summary>
        /// Opens one popup per listed message. Each Invoke waits for its popup to open on the UI
        /// thread before the loop moves on, and the popup receives the active campaign's id, or 0
        /// when no campaign is active.
        /// </summary>
        private void Phone_SmsListing(object sender, SmsListEventArgs e)
        {
            foreach (SmsMessage data in e.Data)
            {
                //to handle cross-thread exception becasue of handled events
                Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
                {
                    var vm = new NotifySmsMessageViewModel(_service, data, activeCampaign != null ? activeCampaign.Id : 0);
                    this._service.OpenAsPopUp(vm);
                }));
            }

        }

        /// <summary>
        /// Does nothing for non-GSM phones, or when SMS popups have been turned off since the timer
        /// started. Otherwise it checks old multipart messages before sending the listing command.
        /// </summary>
        private void _timerUnreadSms_Elapsed(object sender, Timers.ElapsedEventArgs e)
        {
            if (App.IsGSMPhone() && App.Settings.UsingSetting("show_sms_message_popup", "1"))
            {
                ((GSMPhone)App.Phone).CheckOldMultipartMessages();
                // Read all unread SMS messages from SIM (under multipart management)
                ((GSMPhone)App.Phone).Command("AT+CMGL=0", false);
            }
        }
        /// <summary>
        /// Only logs the detection; no other handling happens here.
        /// </summary>
        private void Phone_SmsDetected(object sender, PhoneEventArgs e)
        {
            //log about sms detected and treatement started
            Log.Instance.WriteLog("SMS DETECTED");

        }


        /// <summary>
        /// Runs on the UI thread through Invoke so the popup is created there. The campaign id
        /// falls back to 0 when no campaign is active.
        /// </summary>
        private void Phone_SmsIncoming(object sender, SmsEventArgs e)
        {
            //to handle cross-thread exception becasue of handled events
            Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
            {
                int campaignId = ActiveCampaign != null ? ActiveCampaign.Id : 0;

                var vm = new NotifySmsMessageViewModel(_service, e.Data, campaignId);
                this._service.OpenAsPopUp(vm);
            }));

        }

        private void API_OnProgress(object sender, ProgressEventArgs e)
        {
            UpdateProgressBar(e);
        }

        #endregion Public constructor

        #region EventHandlers

        /// <summary>
        /// Order matters. LogoutInitiated is set first, so API_RequestComplete stops triggering
        /// task list refreshes. Open windows are told to close, the no-signal timer is stopped,
        /// logout starts, and then DisposeAndClose runs whether or not logout finished in time.
        /// </summary>
        private void SystemEvents_SessionEnding(object sender, SessionEndingEventArgs e)
        {
            // This event is experimental as Windows docs state the system status
            // might be degraded and application should not spend too much time here.

            string reason = e.Reason == SessionEndReasons.Logoff ?
                "User is logging off" : "User is shutting down the system";

            Log.Instance.WriteLog(reason);
            App.API.LogoutInitiated = true;

            // Send shutdown message so any open windows will close.
            base.Mediator.NotifyColleagues<bool>("Sovellus on sulkeutumassa!", true);

            StopAndDisposeNoSignalTimer();

            // Logout runs on its own thread so the wait below can be bounded. The callback sets
            // shutdownEvent; if it never fires, WaitOne returns after 3000 ms and closing
            // continues anyway.
            Thread logoutThread = new Thread(() =>
            {
                App.API.Logout(() =>
                {
                    // Indicate logout finishing.
                    shutdownEvent.Set();
                });
            });
            logoutThread.Start();

            // Wait for the application to exit. Parameter specifies maximum delay.
            shutdownEvent.WaitOne(3000);

            DisposeAndClose();
        }

        #endregion EventHandlers

        #region Indicators

        /// <summary>
        /// True when any entry in the active campaign's ContactFields has a Value equal to
        /// fieldName. It requires activeCampaign to be set.
        /// </summary>
        private bool HasField(string fieldName)
        {
            return activeCampaign.ContactFields.FirstOrDefault(x => x.Value.Equals(fieldName)) != null;
        }

        /// <summary>
        /// Returns the first key, in a fixed order (phone, gsm, contact_1_phone,
        /// marketing_manager_phone, service_phone), whose "contact:" field exists in the campaign
        /// but whose value on this contact is empty. It returns an empty string when none match.
        /// Example: the campaign has contact:phone and contact:gsm, Phone is "123" and Gsm is null,
        /// so the result is "gsm".
        /// </summary>
        private string GetPhonenumberFieldKey(Contact contact)
        {
            var key = "contact:";

            if (HasField(key + "phone") && string.IsNullOrEmpty(contact.Phone))
                return "phone";

            if (HasField(key + "gsm") && string.IsNullOrEmpty(contact.Gsm))
                return "gsm";

            if (HasField(key + "contact_1_phone") && string.IsNullOrEmpty(contact.Contact1Phone))
                return "contact_1_phone";

            if (HasField(key + "marketing_manager_phone") && string.IsNullOrEmpty(contact.MarketingManagerPhone))
                return "marketing_manager_phone";

            if (HasField(key + "service_phone") && string.IsNullOrEmpty(contact.ServicePhone))
                return "service_phone";

            return string.Empty;
        }

        #endregion Indicators

        #region Private methods

        /// <summary>
        /// Set a value retrieved from the server into the matching contact property
        /// </summary>
        /// <param name="urlContact">The contact to be updated</param>
        /// <param name="data">The key and value to be inserted into contact</param>
        /// <returns>The updated contact</returns>
        private Contact SetContactValue(Contact urlContact, KeyValuePair<string, string> data)
        {
            // Keys whose values arrive as ISO 8601 text and are stored as MySQL-formatted date
            // strings instead of going through Convert.ChangeType.
            var DTKeys = new List<string>
                {
                    "contact_time", "last_contacted_at", "exported_at",
                    "marketing_opt_out_at","consent_email_at", "consent_sms_at",
                    "consent_phone_at"
                };

            // The property name must equal the key with its underscores removed, ignoring case.
            // Example: "last_contacted_at" becomes "lastcontactedat" and matches a property named
            // LastContactedAt. Unknown or read-only properties are skipped.
            string key = data.Key.Replace("_", "");
            var prop = urlContact.GetType().GetProperty(key, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);

            if (prop != null && prop.CanWrite)
            {
                try
                {
                    // Check that datetimes contains correct format before inserting
                    object datavalue = DTKeys.Contains(data.Key) ? Utils.DateTimeToMySQL(Utils.Iso8601ToDateTime(data.Value)) : Convert.ChangeType(data.Value, prop.PropertyType);
                    prop.SetValue(urlContact, datavalue, null);
                }
                catch { }
            }

            // The same instance passed in is returned, modified in place.
            return urlContact;
        }

        /// <summary>
        /// Setting BuildingCallHistory first makes the RequestProcessing setter ignore changes
        /// until the build ends. The thread is a background thread, so it does not keep the process
        /// alive on exit.
        /// </summary>
        private void BuildCallHistoryInBackground()
        {
            // Show "Connecting..." -text as RequestProcessing parameter in loading bar
            BuildingCallHistory = true;

            Thread buildCallHistoryThread = new Thread(new ThreadStart(BuildCallHistory));
            buildCallHistoryThread.Name = "CallHistory Build thread";
            buildCallHistoryThread.IsBackground = true;
            buildCallHistoryThread.Start();
        }

        /// <summary>
        /// The history is built on this worker thread and applied on the UI thread via BeginInvoke,
        /// together with the time the build started. A failure is only logged. Either way the flag
        /// is reset afterwards and the request queue is started.
        /// </summary>
        private void BuildCallHistory()
        {
            DateTime buildingStartTime = DateTime.Now;
            try
            {
                CallHistory buildedHistory = CallHistory.BuildCallHistory();

                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    CallHistory.SetCallHistory(buildedHistory, buildingStartTime);
                }));
            }
            catch (Exception ex)
            {
                Log.Instance.WriteLog("Exception while Building CallHistory");
                Log.Instance.logException(ex);
            }

            // After building CallHistory, continue to other communications with CRM -server
            BuildingCallHistory = false;

            // Start API request processing after building call history
            App.API.RequestQueue.startProcessingRequestQueue();
        }

        /// <summary>
        /// Needed before reusing the bar, because UpdateProgressBar only ever raises
        /// ProgressBarValue.
        /// </summary>
        public void ResetProgressBar()
        {
            ProgressText = string.Empty;
            ProgressBarValue = 0;
        }

        /// <summary>
        /// The text comes from the language lookup of a non-Default ProgressText, or else from
        /// ProgressCustomText; when neither applies, the current text is kept. The percentage only
        /// moves upward: with the bar at 40, an event with 30 leaves it at 40, while 70 sets it to
        /// 70.
        /// </summary>
        public void UpdateProgressBar(ProgressEventArgs e)
        {
            int progressPercent = 0;
            string progressText = null;

            try
            {
                if (e.ProgressText != LoadingBarText.Default)
                {
                    progressText = _service.Lang(e.ProgressText.GetDictionaryKey());
                }
                else if (e.ProgressCustomText != null)
                {
                    progressText = e.ProgressCustomText;
                }
                progressPercent = e.ProgressPercent;

                // Both values are captured before dispatch, and the property updates run
                // asynchronously on the UI thread.
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    if (progressPercent > ProgressBarValue)
                    {
                        ProgressBarValue = progressPercent;
                    }

                    if (progressText != null)
                    {
                        ProgressText = progressText;
                    }
                }));
            }
            catch (Exception ex)
            {
                Log.Instance.WriteLog("Exception while updating progress");
                Log.Instance.logException(ex);
            }
        }

        #endregion Private methods

        #region Ringtone stuff

        /// <summary>
        /// The device id stays -1 when no ringtone device is stored, or when the stored name is
        /// "-1". The player is created before the try block, so it exists even if loading the audio
        /// fails.
        /// </summary>
        private void InitializeRingtonePlayer()
        {
            string deviceName = App.Settings.Get("selected_ringtone_device_name");
            int deviceId = -1;
            if (!string.IsNullOrEmpty(deviceName) && !deviceName.Equals("-1"))
            {
                deviceId = App.Phone.GetDeviceNumberByName(DeviceType.OutputDevice, deviceName);
            }

            ringtonePlayer = new RingtonePlayer(deviceId);
            try
            {
                float ringtoneVolume;
                if (!float.TryParse(App.Settings.Get("ringtone_volume"), out ringtoneVolume))
                {
                    ringtoneVolume = RingtonePlayer.DEFAULT_VOLUME;
                }
                // A missing or non-numeric "ringtone" setting makes int.Parse throw. The error is
                // logged, and the player is left without audio.
                int ringtoneType = int.Parse(App.Settings.Get("ringtone"));
                AudioFile audio = AudioResource.GetAudioFile((AudioKey)ringtoneType);

                // A custom ringtone with no stored path triggers the missing-ringtone dialog,
                // which also resets the settings to Mute.
                if (ringtoneType == (int)AudioKey.Custom && string.IsNullOrEmpty(audio.StringPath))
                {
                    ShowAndResetRingtoneMissing();
                }

                // A Mute key or a null audio file leaves the player without audio, so Play has
                // nothing to sound.
                if (audio != null && audio.Key != AudioKey.Mute)
                {
                    audio.Volume = ringtoneVolume;
                    ringtonePlayer.SetAudio(audio);
                }
            }
            catch (Exception ex)
            {
                Log.Instance.WriteLog("Failed to initialize ringtone");
                Log.Instance.logException(ex);
            }
        }

        /// <summary>
        /// Playback happens only if, when the queued delegate runs, the player exists and the phone
        /// still reports Connecting. Any other state falls through to the log line.
        /// </summary>
        private void PlayRingtone()
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                try
                {
                    // User might have hung up while dialog window was not yet initialized. The phones
                    // report a ringing incoming call as Connecting.
                    if (ringtonePlayer != null && App.Phone.Status == Phone.PhoneStatus.Connecting)
                    {
                        ringtonePlayer.Play();
                    }
                    else
                    {
                        Log.Instance.WriteLog("SoundPlayer not initialized - PlayRingtone");
                    }
                }
                catch (Exception ex)
                {
                    Log.Instance.WriteLog("Failed to play ringtone");
                    Log.Instance.logException(ex);
                }
            }));
        }

        /// <summary>
        /// Runs synchronously on the UI thread. After the dialog, the ringtone setting becomes
        /// Mute's numeric value and the custom path is cleared. The settings are then written to
        /// the cache with the API key, so the reset is kept.
        /// </summary>
        private void ShowAndResetRingtoneMissing()
        {
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                _service.OpenAsDialog(ZENTATROWindow.RingtoneMissing);
                App.Settings.Set("ringtone", ((int)AudioKey.Mute).ToString());
                App.Settings.Set("custom_ringtone_path", "");
                App.Settings.AddToCache(App.Database, App.API.Key);
            }));
        }

        /// <summary>
        /// The volume is restored to MAX_VOLUME even if Stop threw, so the next call starts at full
        /// volume.
        /// </summary>
        private void StopRingtone()
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                try
                {
                    if (ringtonePlayer != null)
                    {
                        ringtonePlayer.Stop();
                    }
                    else
                    {
                        Log.Instance.WriteLog("SoundPlayer not initialized - StopRingtone");
                    }
                }
                catch (Exception ex)
                {
                    Log.Instance.WriteLog("Failed to stop ringtone");
                    Log.Instance.logException(ex);
                }

                // We'll just set volume back to max for next call.
                if (ringtonePlayer != null)
                {
                    ringtonePlayer.SetVolume(RingtonePlayer.MAX_VOLUME);
                }
            }));
        }

        #endregion Ringtone stuff

        #region Phone stuff

        /// <summary>
        /// Only GSM phones with no mode indicator yet get a one-shot 10 s timer. On its first tick
        /// the timer stops itself, asks for the mode settings only if the indicator is still empty,
        /// and disposes itself. Other phones do nothing here.
        /// </summary>
        private void GetCurrentNetworkSettings()
        {
            // For some reason, GSM phone might not notify immediately about system mode after microphone has been activated.
            // Thus make sure the settings are eventually read properly.
            if (App.IsGSMPhone() && String.IsNullOrEmpty(this.SystemModeIndicator))
            {
                System.Timers.Timer modeTimer = new System.Timers.Timer(10000); //10s
                modeTimer.Elapsed += (obj, args) =>
                {
                    modeTimer.Stop();

                    // Notification might have arrived after timer started but before completion of it. Don't overwrite the latest value read.
                    if (String.IsNullOrEmpty(this.SystemModeIndicator))
                    {
                        ((GSMPhone)App.Phone).GetCurrentModeSettings();
                    }
                    modeTimer.Dispose();
                };
                modeTimer.Start();
            }
        }

        /// <summary>
        /// An offline phone shows the not-connected dialog. An online phone with no audio device
        /// shows the audio failure dialog. The crash check runs in both cases, and the ringtone and
        /// notification players are initialized only after these checks.
        /// </summary>
        public void PhoneWindowLoaded()
        {
            if (!App.Phone.IsOnline)
            {
                // Should show user a dialog so he knows that the phone is off or not working correctly...
                _service.OpenAsDialog(ZENTATROWindow.NotConnectedWithDevice);
            }
            // Check audio device. If no audio device is connected show error message dialog.
            else if (!App.Phone.CheckAudioDevice())
            {
                _service.OpenAsDialog(ZENTATROWindow.AudioFailed);
            }

            // Check if calltimer at last compaign has ever been stopped or the software has crashed
            if (HasCrashOccurred())
            {
                var response = _service.OpenAsDialog(ZENTATROWindow.SoftwareCrashed);
                // The dialog result is an object. Only a non-null value that unboxes to true opens
                // the statistics window.
                if (response != null && ((bool)response == true))
                {
                    _service.OpenAsWindow(ZENTATROWindow.HitCallStatistics, true);
                }
            }

            InitializeRingtonePlayer();
            InitializeNotificationPlayer();
        }

        /// <summary>
        /// The notification key comes from the "notification" setting. If no embedded stream exists
        /// for that key, the player is created without a sound file; the stored volume is applied
        /// in either case.
        /// </summary>
        private void InitializeNotificationPlayer()
        {
            string notification = App.Settings["notification"];

            _selectedNotification = new NotificationFile(AudioResource.GetNotificationKey(notification), String.Empty, String.Empty)
            {
                Volume = GetNotificationVolume()
            };

            UnmanagedMemoryStream soundFile = AudioResource.GetStream(_selectedNotification.Key);

            _soundPlayer = soundFile == null ? new SingleSoundPlayer(SoundPlayerDevice) : new SingleSoundPlayer(soundFile, SoundPlayerDevice);
            _soundPlayer.SetVolume(_selectedNotification.Volume);
        }

        /// <summary>
        /// A missing or non-numeric "notification_volume" setting falls back to
        /// SingleSoundPlayer.DEFAULT_VOLUME.
        /// </summary>
        private float GetNotificationVolume()
        {
            float volume;
            if (!float.TryParse(App.Settings.Get("notification_volume"), out volume))
            {
                volume = SingleSoundPlayer.DEFAULT_VOLUME;
            }
            return volume;
        }

        #endregion Phone stuff

        /// <summary>
        /// While true, the RequestProcessing setter drops the waiting-for-server text. The setter
        /// clears it again once a null or empty value comes in.
        /// </summary>
        public bool IgnoreLoadingRequestText { get; set; }
        /// <summary>
        /// While call history is building, every assignment is ignored. Null hides the progress
        /// bar; any non-null value, even an empty one, shows it. The visibility changes even when
        /// the text itself is dropped, e.g. with IgnoreLoadingRequestText true and the waiting text
        /// assigned, the bar becomes visible but the text stays.
        /// </summary>
        public string RequestProcessing
        {
            get
            {
                return _requestProcessing;
            }
            set
            {
                if (!BuildingCallHistory)
                {
                    if (value == null)
                    {
                        ProgressBarVisibility = Visibility.Hidden;
                    }
                    else
                    {
                        ProgressBarVisibility = Visibility.Visible;
                    }

                    // Completing the Call history It's SPECIAL!!
                    if (!IgnoreLoadingRequestText || String.IsNullOrEmpty(value) || !value.Equals(_service.Lang("lng_waitingforserverrequestcompletion")))
                    {
                        _requestProcessing = value;
                        OnPropertyChanged("RequestProcessing");
                    }

                    if (String.IsNullOrEmpty(value))
                    {
                        IgnoreLoadingRequestText = false;
                    }
                }
            }
        }
        public Visibility ProgressBarVisibility
        {
            get
            {
                return _progressBarVisibility;
            }
            set
            {
                _progressBarVisibility = value;
                OnPropertyChanged("ProgressBarVisibility");
            }
        }

        // Checks whether an API response indicates success.
        private bool IsRequestSuccessful(RequestCompleteEventArgs e)
        {
            if (e.Url.StartsWith("api/"))
            {
                return e.Response["exception"] == null;
            }
            else
            {
                return e.Response["exception"] == null && e.Response["status"] != null && e.Response["status"].ToString() == "ok";
            }
        }

        private void API_RequestComplete(object sender, RequestCompleteEventArgs e)
        {
            // This check runs before the ignore filter and does not look at success. The one-shot
            // _doGetTasks flag is cleared only when no redial task is selected, no campaign is
            // waiting to resume, and no logout has started; otherwise the flag stays set and the
            // next get_task/ completion tries again.
            if (_doGetTasks && e.Url == "get_task/")
            {
               //Check if user is dealing with redial call and if it's wished to call 'get_tasks/' request
                if (AllTasks.SelectedRedialTask == null && AllTasks.ResumeCampaign == null && !App.API.LogoutInitiated)
                {
                    Log.Instance.WriteLog("Get tasks triggered");
                    _doGetTasks = false;

                    //trigger get tasks call
                    base.Mediator.NotifyColleagues<string>("Halutaan päivittää tehtävälista uudelleen.", "active");
                }
                else
                    Log.Instance.WriteLog("Get tasks skipped");
                    
            }


            if (ignoredRequests.Contains(e.Url))
            {
                return;
            }

            if (IsRequestSuccessful(e))
            {
                // FirstOrDefault can return null for an untracked request, such as a discarded
                // get_tasks/. Remove then returns false and the list is unchanged.
                RequestSentEventArgs reqCompleted = ongoingApiRequests.FirstOrDefault(r => r.RequestId == e.RequestId);
                ongoingApiRequests.Remove(reqCompleted);

                // When the last tracked request completes, the timer stops and the text is cleared
                // by a delegate run asynchronously. That delegate sleeps
                // statusMessageTimerInterval (1000 ms) first, so the last status stays on screen
                // for about a second.
                if (ongoingApiRequests.Count == 0)
                {
                    statusMessageTimer.Stop();

                    // Only after the set time in millisec show the text, then set the text back to original 
                    new Action(
                        () =>
                        {
                            Thread.Sleep(statusMessageTimerInterval);
                            RequestProcessing = null;
                        }).BeginInvoke(null, null);
                }
                else
                {
                    RequestProcessing = _service.Lang("lng_waitingforserverrequestcompletion");
                }
            }
            else
            {
                // Non-fatal URLs only drop their own entry and clear the loading text. Any other
                // failure clears all tracking, stops the timer and shows the server error text.
                if (nonFatalRequests.Contains(e.Url))
                {
                    RequestSentEventArgs reqCompleted = ongoingApiRequests.FirstOrDefault(r => r.RequestId == e.RequestId);
                    ongoingApiRequests.Remove(reqCompleted);

                    // Clear loading icon.
                    RequestProcessing = null;
                }
                else
                {
                    ongoingApiRequests.Clear();

                    statusMessageTimer.Stop();
                    RequestProcessing = _service.Lang("lng_errorinservercall");
                    // This must follow the RequestProcessing assignment, because that setter makes
                    // the bar visible for any non-null text. Swapping the two lines would leave
                    // the bar showing alongside the error.
                    ProgressBarVisibility = Visibility.Hidden;
                }
            }
        }

        private void API_RequestSent(object sender, RequestSentEventArgs e)
        {
            if (ignoredRequests.Contains(e.Url))
            {
                return;
            }

            // get_tasks/ requests for the "redial" or "active" task types are never tracked, so
            // they never show the waiting text.
            if (e.Url.Equals("get_tasks/") && e.Request["tasks_type"] != null) {
                if (e.Request["tasks_type"].ToString() == "redial" || e.Request["tasks_type"].ToString() == "active") {
                    Console.WriteLine("discarded gettask request with " + e.Request["tasks_type"].ToString());
                    return;
                }
            }

            // Only the first tracked request starts the timer. Requests that complete before it
            // first fires (1000 ms) therefore never show the waiting text.
            if (ongoingApiRequests.Count == 0)
            {
                statusMessageTimer.Start();
            }

            ongoingApiRequests.Add(e);
        }

        /// <summary>
        /// Runs on a timer thread at each interval until stopped. It sets the waiting text whenever
        /// any tracked request is still open.
        /// </summary>
        private void statusMessageTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            RequestSentEventArgs req = ongoingApiRequests.FirstOrDefault();
            if (req != null)
            {
                RequestProcessing = _service.Lang("lng_waitingforserverrequestcompletion");
            }
        }

        /// <summary>
        /// On the UI thread, the request queues and ping timer stop while the retry-limit dialog is
        /// open. They restart once OpenAsDialog returns.
        /// </summary>
        private void API_RequestFailLimit(object sender, EventArgs e)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                StopConnections();
                _service.OpenAsDialog(ZENTATROWindow.MaxRetryAttempts);
                StartConnection();
            }));
        }

        #region Event Handling

        private void Phone_ModeChanged(object sender, PhoneModeEventArgs currentMode)
        {
            // The user's chosen mode is read from the "system_mode" setting as an integer cast to
            // SystemMode. Reported mode 3 reapplies that choice only for GSM or Dual, and mode 5
            // only for WCDMA or Auto. Any other mode is only printed.
            SystemMode selectedSystemMode = (SystemMode)int.Parse(App.Settings.Get("system_mode"));

            PrintCurrentMode(currentMode);

            SubMode = currentMode.SubMode;
            switch (currentMode.Mode)
            {
                case 3: // Mode GSM 
                    if (selectedSystemMode == SystemMode.GSM || selectedSystemMode == SystemMode.Dual)
                    {
                        ChangeSystemMode(selectedSystemMode);
                    }
                    break;
                case 5: // Mode 3G
                    if (selectedSystemMode == SystemMode.WCDMA || selectedSystemMode == SystemMode.Auto)
                    {
                        ChangeSystemMode(selectedSystemMode);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Maps mode 3 to "2G" and mode 5 to "3G"; any other mode leaves the indicator empty while
        /// the log shows the raw number. Example: mode 7 gives an empty indicator and the log line
        /// "Current system mode: 7".
        /// </summary>
        private void PrintCurrentMode(PhoneModeEventArgs currentMode)
        {
            String modeString = String.Empty;
            if (currentMode.Mode == 3)
            {
                modeString = "2G";
            }
            else if (currentMode.Mode == 5)
            {
                modeString = "3G";
            }

            SystemModeIndicator = modeString;
            SubMode = currentMode.SubMode;

            modeString = String.IsNullOrEmpty(modeString) ? currentMode.Mode.ToString() : modeString;

            Log.Instance.WriteLog("Current system mode: " + modeString);
        }

        /// <summary>
        /// Mirrors the system's master volume and mute state into this view model, so the UI
        /// follows changes made outside the application.
        /// </summary>
        private void Phone_VolumeChanged(object sender, AudioVolumeNotificationData data)
        {
            Console.WriteLine("Volume notification from system");
            SetVolume(data.MasterVolume);
            this.IsMuted = data.Muted;
        }

        #endregion Event Handling

        #region Connection handling

        /// <summary>
        /// Stops both request queues and the ping timer, and closes the Loading window if it is
        /// open. StartConnection restarts the queues and the ping timer but does not reopen that
        /// window.
        /// </summary>
        private void StopConnections()
        {
            App.API.RequestQueue.stopProcessingRequestQueue();
            App.API.TimetrackRequestQueue.stopProcessingRequestQueue();
			//stop sending pings if not connected
            if (pingTimer != null)
                pingTimer.Stop();

            if (_service.IsWindowOpen(ZENTATROWindow.Loading))
            {
                _service.CloseWindow(ZENTATROWindow.Loading);
            }

            Log.Instance.WriteLog("REQUEST QUEUES STOPPED");
        }

        private void StartConnection()
        {
            Log.Instance.WriteLog("REQUEST QUEUES STARTED");

            App.API.RequestQueue.startProcessingRequestQueue();
            App.API.TimetrackRequestQueue.startProcessingRequestQueue();
            //restore sending pings
            if (pingTimer != null)
                pingTimer.Start();
        }

        #endregion Connection handling
    }
}
