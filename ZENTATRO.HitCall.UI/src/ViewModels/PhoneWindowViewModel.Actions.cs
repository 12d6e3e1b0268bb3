using System;
using System.Collections.Generic;
using System.IO;
using System.Timers;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using ZENTATRO.HitCall.Data;
using ZENTATRO.HitCall.Mvvm;
using ZENTATRO.HitCall.Telephony;
using ZENTATRO.HitCall.UI.Classes;

namespace ZENTATRO.HitCall.UI.ViewModels
{
    /// <summary>
    /// Placing and ending calls, saving and ending tasks, campaign switching, the notification
    /// bars, and logout and shutdown of the phone window.
    /// </summary>
    internal partial class PhoneWindowViewModel : ViewModelBase
    {
        #region Calls

        /// <summary>
        /// The call button: dials the active number while the phone is idle and hangs up
        /// otherwise.
        /// </summary>
        public void StartCallHandler()
        {
            if (App.Phone.Status == Phone.PhoneStatus.Idle)
            {
                StartCall(true);
                return;
            }

            // Nothing to hang up while the phone is offline or already ending the call.
            if (App.Phone.Status == Phone.PhoneStatus.Offline || App.Phone.Status == Phone.PhoneStatus.Unknown || App.Phone.Status == Phone.PhoneStatus.Hangup)
            {
                return;
            }

            Log.Instance.WriteLog("CALL ENDED BY USER");
            _callEndedByUser = true;
            dialAgainWhenPhoneAvailable = false;
            StopCallEndingTimer();
            // The phone reports Hangup within the interval unless the connection to it is lost.
            HangUpTimer.Start();
            App.Phone.HangUp();
        }

        /// <summary>
        /// Dials the active number of the active task. Without force a call that is still up, such
        /// as a busy tone, is only hung up; the call-ended handling then moves on.
        /// </summary>
        private void StartCall(bool force)
        {
            if (!force && App.Phone.Status != Phone.PhoneStatus.Idle)
            {
                App.Phone.HangUp();
                return;
            }

            if (ActiveTask == null || !CanCall)
            {
                return;
            }

            Log.Instance.WriteLog("CALL TO " + Utils.PhoneNumberToStars(activePhoneNumberStr));
            StopForceCallTimer();
            dialAgainWhenPhoneAvailable = false;
            _callEndedByUser = false;
            _callEndedByTimer = false;
            CallStarting = true;
            hideNotifyMessage();

            // One request and one history item serve every call of the task until it is saved.
            InitializeModelBeforeCall();
            if (ActiveCallItem == null)
            {
                ActiveCallItem = new CallHistoryItem(0, ActiveTask.Task.Id, ActiveTask.Task.Contact, ActiveTask.Campaign, _taskPhoneCall, ActiveTask.Task.Notes);
                cacheControl.Add(ActiveCallItem);
            }
            else
            {
                cacheControl.Update(ActiveCallItem);
            }

            Activity activity = ApplicationActivity.Instance.Worker.OutgoingCall();
            ApplicationActivity.Instance.Start(activity);
            App.API.SendApplicationActivity(activity);

            OnCall();
            if (EnableAutoCall)
            {
                StartCallEndingTimer();
            }

            try
            {
                App.Phone.Call(activePhoneNumberStr, App.Settings.UsingSetting("enable_number_hiding", "1"));
            }
            catch (Exception ex)
            {
                // No call is on, so the task can be finished by hand.
                Log.Instance.WriteLog("Failed to start call");
                Log.Instance.logException(ex);
                StopCallEndingTimer();
                CallStarting = false;
                CanSave = true;
                CanChangePhoneNumber = true;
            }
        }

        /// <summary>
        /// Prepares the call record of the active task: the server request is started once per
        /// task, and the record is attached to the active call item.
        /// </summary>
        private void InitializeModelBeforeCall()
        {
            if (_taskPhoneCall == null)
            {
                _taskPhoneCall = new TaskPhoneCall();
            }

            if (_taskPhoneCall.RequestItemId <= 0)
            {
                _taskPhoneCall.RequestItemId = App.API.StartTask(activeTask.Task.Id, App.API.AccessToken != null && activeTask.Campaign.HasExternalService);
            }

            _taskPhoneCall.Status = currentStatus;
            _taskPhoneCall.PhoneNumber = activePhoneNumberStr;
            _taskPhoneCall.CallStartTime = Utils.DateTimeToMySQL(DateTime.Now);

            if (ActiveCallItem != null)
            {
                ActiveCallItem.Call = _taskPhoneCall;
            }
        }

        /// <summary>
        /// Shows the contact card of a task that is about to be called and locks the lists.
        /// </summary>
        private void RefreshUIBeforeCall()
        {
            hideNotifyMessage();
            CanViewContactCard = true;
            ShowContactCardTab = true;
            CanViewCallLists = false;
        }

        /// <summary>
        /// UI state while a call is on: nothing may replace the task and nothing is saved before
        /// the call ends, while an outcome can now be chosen.
        /// </summary>
        private void OnCall()
        {
            _taskIsSaved = false;
            CanChangeStatus = true;
            if (timerIdle != null)
            {
                timerIdle.Stop();
            }

            CanViewCallLists = false;
            CanViewCallHistory = false;
            CanChangeCampaign = false;
            CanChangePhoneNumber = false;
            CanSave = false;
            AllTasks.CanNavigateContacts = false;
            ShowContactCardTab = true;
            CallCommand = "lng_hangup";
        }

        private void SetAutoCall(bool enable)
        {
            EnableAutoCall = enable;
        }

        private void StartCallEndingTimer()
        {
            if (!_autoCallEndTimer.Enabled)
            {
                _autoCallEndTimer.Start();
            }
        }

        private void StopCallEndingTimer()
        {
            if (_autoCallEndTimer != null && _autoCallEndTimer.Enabled)
            {
                _autoCallEndTimer.Stop();
            }
        }

        private void StopForceCallTimer()
        {
            if (_forceCallTimer != null && _forceCallTimer.Enabled)
            {
                _forceCallTimer.Stop();
            }
        }

        /// <summary>
        /// Counts down an autocall that is not answered and ends it when the count runs out.
        /// </summary>
        private void AutoCallEndTimer_Elapsed(object sender, PhoneWindowTimerEventArgs e)
        {
            CallNotification = e.Stopped ? null : e.Message;

            // Only a count that ran out ends the call; a stop before that, or of a timer that was
            // not running, does not.
            if (e.Stopped && e.TicksRemaining == 0 && _autoCallEndTimer.Enabled)
            {
                Log.Instance.WriteLog("CALL ENDED BY AUTOCALL TIMER");
                _callEndedByTimer = true;
                App.Phone.HangUp();
            }
        }

        /// <summary>
        /// Counts down on the contact card and dials the number when the count runs out.
        /// </summary>
        private void ForceCallTimer_Elapsed(object sender, PhoneWindowTimerEventArgs e)
        {
            CallNotification = e.Stopped ? null : e.Message;

            if (e.Stopped && e.TicksRemaining == 0 && _forceCallTimer.Enabled)
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    if (CanCall && App.Phone.Status == Phone.PhoneStatus.Idle)
                    {
                        StartCallHandler();
                    }
                }));
            }
        }

        private void StopHangUpTimer()
        {
            if (HangUpTimer != null)
            {
                HangUpTimer.Stop();
            }
        }

        /// <summary>
        /// The phone did not confirm a hang-up in time, so the connection to it is gone: the task's
        /// files are marked ready for the server and the task is released for saving.
        /// </summary>
        private void HangUpTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            StopHangUpTimer();
            Log.Instance.WriteLog("HANGUP NOT CONFIRMED BY THE PHONE");
            App.API.TaskFilesReady(_taskPhoneCall.RequestItemId);

            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                CallStarting = false;
                CallCommand = "lng_call";
                CanSave = true;
                CanChangePhoneNumber = true;
            }));
        }

        /// <summary>
        /// Shows the idle dialog when no call has been made for the user's idle time (minutes).
        /// </summary>
        private void StartIdleTimer()
        {
            if (timerIdle != null)
            {
                timerIdle.Stop();
                timerIdle.Dispose();
                timerIdle = null;
            }

            User user = ApplicationActivity.Instance.Worker as User;
            if (user == null || !user.IdleTime.HasValue || user.IdleTime.Value <= 0)
            {
                return;
            }

            timerIdle = new Timer(user.IdleTime.Value * 60 * 1000);
            timerIdle.AutoReset = false;
            timerIdle.Elapsed += (sender, e) =>
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    _service.OpenAsDialog(ZENTATROWindow.IdleTooLongDialog);
                }));
            };
            timerIdle.Start();
        }

        /// <summary>
        /// Runs every second: the duration of a connected call, the work time since login and the
        /// length of a closure being recorded.
        /// </summary>
        private void TimerTick(object sender, ElapsedEventArgs e)
        {
            if (CallConnected == true)
            {
                Activity call = ApplicationActivity.Instance.GetByState(App.Phone.IsIncomingCall ? ActivityStates.IncomingCall : ActivityStates.OutgoingCall);
                if (call != null)
                {
                    CallDuration = (DateTime.Now - call.StartTime).ToString(@"mm\:ss");
                }
            }

            Activity login = ApplicationActivity.Instance.GetByState(ActivityStates.Login);
            if (login != null)
            {
                WorkTime = (DateTime.Now - login.StartTime).ToString(@"hh\:mm\:ss");
            }

            if (closureStatus == ClosureStatus.Recording)
            {
                SetClosureText();
            }
        }

        #endregion Calls

        #region Tasks

        /// <summary>
        /// The save button.
        /// </summary>
        private void EndTaskHandler()
        {
            SaveIsEnabled = false;
            EndTask();
        }

        /// <summary>
        /// Saves the active task with the chosen outcome and moves on: to the task that an answered
        /// call put aside, or to the next task of the list.
        /// </summary>
        private void EndTask()
        {
            if (ActiveTask == null)
            {
                return;
            }

            Log.Instance.WriteLog("END TASK " + ActiveTask.Task.Id);
            StopCallEndingTimer();
            StopForceCallTimer();

            _taskPhoneCall.Status = currentStatus;
            ActiveTask.SaveTask(_taskPhoneCall);
            if (ActiveCallItem != null)
            {
                ActiveCallItem.Call = _taskPhoneCall;
                ActiveCallItem.Completed = true;
                cacheControl.Update(ActiveCallItem);
            }
            _taskIsSaved = true;

            // An incoming call's task is taken off the lists by its contact.
            int contactId = _taskPhoneCall.IsIncoming ? ActiveTask.Task.Contact.Id : 0;
            bool incomingRedial = _taskPhoneCall.IsIncoming && _incomingCallData.TaskIsRedial();
            _incomingCallData.ResetData();

            ResetClosureAfterTask();
            hideWarningMessage();
            CanSave = false;
            ActiveCallItem = null;
            _currentRedialTime = null;
            _taskPhoneCall = new TaskPhoneCall();
            CurrentStatus = null;
            CanViewCallLists = true;
            CanChangeCampaign = true;
            CanUpdateContant = true;
            SaveIsEnabled = true;

            if (OpenWorktimeWindowAfterTaskCompletes)
            {
                OpenWorktimeWindowAfterTaskCompletes = false;
                DisplayWorktimeView();
            }

            if (HasUnfinishedTasks)
            {
                CallHistoryItem unfinished = _unfinishedTasks.Pop();
                unfinished.loadStoredValues(App.Database, App.API.Key);
                base.Mediator.NotifyColleagues<CallHistoryItem>("Käyttäjä asettanut puheluhistoriasta kesken jääneen taskin aktiiviseksi", unfinished);
            }
            else
            {
                AutoGetTask = true;
                AllTasks.RemoveActive(true, contactId, incomingRedial);
            }
        }

        /// <summary>
        /// Drops the unsaved changes of the active task: its fields return to the stored task, and
        /// the call item is let go so it is not cached again.
        /// </summary>
        private void UndoCurrentTask()
        {
            if (ActiveTask != null && ActiveTask.IsAlive)
            {
                ActiveTask.Refresh();
            }
            ActiveCallItem = null;
            _taskIsSaved = true;
        }

        /// <summary>
        /// Sends the contact and task changes to the server without ending the task. The controls
        /// stay locked until the update reports back.
        /// </summary>
        private void UpdateTask()
        {
            AllTasks.CanNavigateContacts = false;
            CanViewCallLists = false;
            CanChangeCampaign = false;
            CanUpdateContant = false;
            CanCall = false;
            base.Mediator.NotifyColleagues<RedialTime>("Task ja kontaktin tiedot on valmiina päivitettäväksi palvelimelle.", _currentRedialTime);
        }

        private void AllTasks_TaskChanging(object sender, TaskChangingEventArgs e)
        {
            // While a task is being fetched nothing is called and the campaign stays.
            if (!e.TaskFetched)
            {
                CanCall = false;
                CanChangeCampaign = false;
            }
            else
            {
                CanChangeCampaign = true;
            }
        }

        #endregion Tasks

        #region Campaigns

        /// <summary>
        /// Makes the campaign just set by the ActiveCampaign setter active: external data,
        /// statuses, and the task lists of the new campaign.
        /// </summary>
        private void ActiveCampaignChanged()
        {
            Campaign campaign = activeCampaign;
            SetCampaignExternalData(campaign);

            // setActiveCampaign skips the campaign that is already active, which the setter has
            // just made it.
            activeCampaign = null;
            if (!setActiveCampaign(campaign, true))
            {
                activeCampaign = campaign;
                CanChangeCampaign = true;
            }
        }

        private void SetCampaignExternalData(Campaign campaign)
        {
            if (_externalDataService != null && campaign != null)
            {
                _externalDataService.SetCampaignExternalData(campaign);
            }
        }

        private void AddCampaignToLocalDB(Campaign campaign)
        {
            cacheControl.Remove(campaign);
            cacheControl.Add(campaign);
        }

        /// <summary>
        /// Stores the campaigns fetched again because they had changed, then reloads the list
        /// from the cache, as GetCampaignListFromApi does. It is called off the UI thread.
        /// </summary>
        private void UpdateFetchedCampaigns(List<Campaign> fetchedCampaigns, List<Campaign> oldCampaigns)
        {
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                foreach (Campaign campaign in fetchedCampaigns)
                {
                    try
                    {
                        SetCampaignExternalData(campaign);
                        AddCampaignToLocalDB(campaign);
                    }
                    catch (Exception ex)
                    {
                        Log.Instance.logException(ex);
                    }
                }

                Campaigns.Clear();
                Campaigns = (CampaignList)cacheControl.LoadList(campaigns, App.API.Key);

                if (Campaigns != null && Campaigns.Count > 0)
                {
                    ActiveCampaign = Campaigns[0];
                }
                else
                {
                    _service.OpenAsDialog(ZENTATROWindow.NoCampaigns);
                    DoLogout();
                    AllTasks.CanCreateNewContact = false;
                }
            }));
        }

        #endregion Campaigns

        #region Notifications

        /// <summary>
        /// The notice shown in the phone window; null hides it.
        /// </summary>
        public NotifyWithMessageViewModel NotifyMessage
        {
            get
            {
                return _notifyMessage;
            }
        }

        /// <summary>
        /// The warning of what still blocks saving; null hides it.
        /// </summary>
        public NotifyWithMessageViewModel WarningMessage
        {
            get
            {
                return _warningMessage;
            }
        }

        private void SetNotifyMessage(string title, string message)
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                ShowNotifyMessage(new NotifyWithMessageViewModel(_service, title, message, 0, NotifyWithMessageViewModel.NotificationType.Notification));
            }));
        }

        private void SetRedialNotifyMessage(RedialTime redialTime)
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                ShowNotifyMessage(new NotifySelectedCallRequestViewModel(_service, 0, redialTime));
            }));
        }

        private void ShowNotifyMessage(NotifyWithMessageViewModel message)
        {
            hideNotifyMessage();
            _notifyMessage = message;
            _notifyMessage.CloseNotification += NotifyMessage_CloseNotification;
            OnPropertyChanged("NotifyMessage");
        }

        public void hideNotifyMessage()
        {
            if (_notifyMessage != null)
            {
                _notifyMessage.CloseNotification -= NotifyMessage_CloseNotification;
                _notifyMessage = null;
            }
            OnPropertyChanged("NotifyMessage");
        }

        private void NotifyMessage_CloseNotification(object sender, EventArgs e)
        {
            hideNotifyMessage();
        }

        /// <summary>
        /// Called on every evaluation of CanSave, so a warning already shown only takes the new
        /// text.
        /// </summary>
        private void setWarningMessage(string title, string message)
        {
            if (_warningMessage != null)
            {
                _warningMessage.Title = title;
                _warningMessage.Message = message;
                return;
            }

            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                _warningMessage = new NotifyWithMessageViewModel(_service, title, message, 0, NotifyWithMessageViewModel.NotificationType.Warning, false);
                OnPropertyChanged("WarningMessage");
            }));
        }

        private void hideWarningMessage()
        {
            _warningMessage = null;
            OnPropertyChanged("WarningMessage");
        }

        /// <summary>
        /// Asks the call-request time for the chosen outcome. A cancelled dialog leaves no
        /// call-request outcome without a time.
        /// </summary>
        private void openCallRequestPopUpWindow()
        {
            RedialTime redialTime = _service.OpenAsDialog(ZENTATROWindow.CallRequestPopUp, _currentRedialTime, AllTasks.ShowPublicCallRequests) as RedialTime;
            if (redialTime != null)
            {
                DateTime dialAfter = redialTime.Date.Date.AddHours(Convert.ToDouble(redialTime.Hours)).AddMinutes(Convert.ToDouble(redialTime.Mins));
                _currentRedialTime = redialTime;
                _taskPhoneCall.CallRequestDateTime = Utils.DateTimeToMySQL(dialAfter);
                _taskPhoneCall.Comment = redialTime.Description;
                _taskPhoneCall.IsPersonalCallRequest = redialTime.IsPersonal;
                SetRedialNotifyMessage(redialTime);
            }
            else if (string.IsNullOrEmpty(_taskPhoneCall.CallRequestDateTime))
            {
                CurrentStatus = null;
            }
        }

        /// <summary>
        /// Opens the list of upcoming call requests, or closes it when it is open.
        /// </summary>
        private void ToggleCallRequestPopup()
        {
            if (_service.CallRequestPopUpVisible())
            {
                _service.ClosePopUp(typeof(NotifyCallRequestPopUpViewModel));
            }
            else
            {
                AllTasks.ShowPopupIfUpcomingRedials(false);
            }
        }

        private void DisplayCampaignInfo()
        {
            if (ActiveCampaign != null)
            {
                _service.OpenAsWindow(ZENTATROWindow.campaigninfowindow, ActiveCampaign);
            }
        }

        private void DisplayWorktimeView()
        {
            _service.OpenAsWindow(ZENTATROWindow.WorktimeWindow, ApplicationActivity.Instance.Worker as User);
        }

        private void checkMessages()
        {
            App.API.HasNewMessages(HandleNewMessageCount);
        }

        /// <summary>
        /// Every three minutes: keeps the session alive on the server and refreshes the unread
        /// message count.
        /// </summary>
        private void TimerTickCheckMessages(object sender, ElapsedEventArgs e)
        {
            App.API.Ping();
            checkMessages();
        }

        private void HandleNewMessageCount(bool hasNewMessages, int count)
        {
            NewMessageCount = hasNewMessages && count > 0 ? count.ToString() : null;
        }

        private void voip_ErrorReceived(object sender, PhoneEventErrorArgs e)
        {
            Log.Instance.WriteLog("VoIP error: " + e.ErrorMessage);
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                _service.OpenAsDialog(ZENTATROWindow.VoipErrorDialog);
            }));
        }

        private void ChangeSystemMode(SystemMode mode)
        {
            if (App.IsGSMPhone())
            {
                ((GSMPhone)App.Phone).ChangeSystemMode(mode);
            }
        }

        private void ChangeTransportProtocol(TransportProtocol transport)
        {
            VoIPPhone voip = App.Phone as VoIPPhone;
            if (voip != null)
            {
                voip.ChangeTransportProtocol(transport);
            }
        }

        #endregion Notifications

        #region Session

        /// <summary>
        /// Logs the user out and returns to the login window; unsaved changes are confirmed first
        /// and queued uploads are waited for, as at closing.
        /// </summary>
        private void DoLogout()
        {
            if (!ConfirmCloseWindow())
            {
                return;
            }

            WaitForUploads();

            Log.Instance.WriteLog("USER LOGGING OUT");
            App.API.LogoutInitiated = true;
            base.Mediator.NotifyColleagues<bool>("Käyttäjä kirjautui ulos", true);

            App.API.Logout(() =>
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    if (IsAlive)
                    {
                        CleanUp();
                    }

                    // The login window makes and connects a new phone, as at start. It opens before
                    // the phone window closes, so the application does not end.
                    App.CurrentPhoneType = App.PhoneType.None;
                    _service.OpenAsWindow(ZENTATROWindow.MainWindow);
                    _service.CloseOpenWindows(ZENTATROWindow.MainWindow);
                }));
            });
        }

        /// <summary>
        /// The end of closing the window: logs out, then shuts the application down.
        /// </summary>
        private void LogoutAndDestroy()
        {
            StopAndDisposeNoSignalTimer();
            App.API.Logout(() =>
            {
                DisposeAndClose();
            });
        }

        /// <summary>
        /// Shuts the application down without logging out. The phone window is closed through the
        /// dialog service first, so its close confirmation does not run again.
        /// </summary>
        private void DisposeAndClose()
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                if (IsAlive)
                {
                    CleanUp();
                }
                _service.CloseWindow(ZENTATROWindow.PhoneWindow);
                _service.Shutdown();
            }));
        }

        /// <summary>
        /// Stops what the window keeps running, lets go of the phone, server and system events and
        /// disconnects the phone. A clean stop also removes the run marker that HasCrashOccurred
        /// looks for.
        /// </summary>
        public override void CleanUp()
        {
            SystemEvents.SessionEnding -= SystemEvents_SessionEnding;

            App.API.RequestSent -= API_RequestSent;
            App.API.RequestComplete -= API_RequestComplete;
            App.API.OnProgress -= API_OnProgress;
            App.API.RequestFailLimit -= API_RequestFailLimit;

            App.Phone.SignalLevelChanged -= phone_SignalLevelChanged;
            App.Phone.StatusChanged -= phone_StatusChanged;
            App.Phone.CallEnded -= phone_CallEnded;
            App.Phone.IncomingCall -= IncomingCall;
            App.Phone.PinChanged -= Phone_PinChanged;
            App.Phone.VolumeChanged -= Phone_VolumeChanged;
            App.Phone.WaitingCallPending -= Phone_WaitingCallPending;
            App.Phone.ModeChanged -= Phone_ModeChanged;
            App.Phone.SmsIncoming -= Phone_SmsIncoming;
            App.Phone.SmsDetected -= Phone_SmsDetected;
            App.Phone.SmsListing -= Phone_SmsListing;
            App.Phone.AudioFailed -= Phone_AudioFailed;
            if (App.Phone is GSMPhone)
            {
                ((GSMPhone)App.Phone).DataReceived -= phone_DataReceived;
            }
            else if (App.Phone is VoIPPhone)
            {
                ((VoIPPhone)App.Phone).VoipErrorReceived -= voip_ErrorReceived;
            }
            try
            {
                App.Phone.Disconnect();
            }
            catch (Exception ex)
            {
                Log.Instance.logException(ex);
            }

            foreach (Timer t in new Timer[] { timer, pingTimer, HangUpTimer, timerIdle, statusMessageTimer, _timerUnreadSms })
            {
                if (t != null)
                {
                    t.Stop();
                }
            }
            StopAndDisposeNoSignalTimer();
            StopCallEndingTimer();
            StopForceCallTimer();

            if (ringtonePlayer != null)
            {
                ringtonePlayer.Dispose();
            }
            if (_soundPlayer != null)
            {
                _soundPlayer.DisposeResources();
            }

            if (AllTasks != null && AllTasks.IsAlive)
            {
                AllTasks.CleanUp();
            }
            if (CallHistory != null && CallHistory.IsAlive)
            {
                CallHistory.CleanUp();
            }

            try
            {
                File.Delete(RunMarkerFile);
            }
            catch (Exception ex)
            {
                Log.Instance.logException(ex);
            }

            base.CleanUp();
        }

        private static string RunMarkerFile
        {
            get
            {
                return Utils.AppDir() + "running";
            }
        }

        /// <summary>
        /// True when the previous run of the phone window never stopped cleanly: its run marker is
        /// still there. The marker is written again for this run.
        /// </summary>
        private bool HasCrashOccurred()
        {
            bool crashed = File.Exists(RunMarkerFile);
            try
            {
                File.WriteAllText(RunMarkerFile, Utils.DateTimeToMySQL(DateTime.Now));
            }
            catch (Exception ex)
            {
                Log.Instance.logException(ex);
            }
            return crashed;
        }

        #endregion Session
    }
}
