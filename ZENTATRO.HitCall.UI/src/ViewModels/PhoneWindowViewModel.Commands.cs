/*
 * Backs the phone window's bindings: save validation, lazily built commands, auto-call, volume and
 * mute, call-request count, closure recording, application shutdown and contact requests arriving
 * over a named pipe. Most commands are built once on first read and cached in a field, so the view
 * always gets the same instance. The closure fields closureStatus, closureStartPosition and
 * closureEndPosition are shared state. ChangeClosureStatus moves them through Idle, Recording and
 * Stopped during a call, SetClosureText renders them on the button, and CreateClosureFile reads
 * them after the call to cut, encode and queue the audio. ResetClosureAfterTask returns them to
 * Idle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Dynamic;
using System.Windows;
using System.Windows.Input;
using ZENTATRO.HitCall.Mvvm;
using ZENTATRO.HitCall.Net;
using ZENTATRO.HitCall.Data;
using ZENTATRO.HitCall.Telephony;
using Data = ZENTATRO.HitCall.Data;
using System.Security.Cryptography;
using System.IO;
using System.Threading.Tasks;
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using System.Windows.Threading;


namespace ZENTATRO.HitCall.UI.ViewModels
{
    internal partial class PhoneWindowViewModel : ViewModelBase
    {
        #region Properties

        /// <summary>
        /// Also serves as the CanExecute of EndTaskCommand, so WPF re-evaluates it whenever command
        /// state is requeried. The getter has effects beyond its result: it sets or clears
        /// phone-field CustomError text, sets or hides the warning message, and calls
        /// UpdateConfirmations on the active task. The setter stores the base flag and forces a
        /// requery so bound buttons pick up the change.
        /// </summary>
        public bool CanSave
        {
            get
            {
                var isValid = true;
                var allProductsHaveValues = true;
                var allResourcesHaveValues = true;
                var errorMsg = string.Empty;
                var bookingErrorMsg = string.Empty;
                bool someFieldHasChanged = false;

                // With no active task every validity flag stays true, and the result depends only
                // on the stored flag and the current status.
                if (ActiveTask != null)
                {

                    var notFilledFields = new List<string>();
                    //Rule: PhoneNumber fields must be filled correctly
                    foreach (var field in ActiveTask.ContactFields)
                    {
                        // Whether a field counts as a phone number is decided from the campaign's
                        // field definitions, not from the task field itself.
                        var IsPhonenumberField = Utils.IsPhonenumberField(field.Name, ActiveCampaign.ContactFields);

                        if(!field.ValidField)
                        {
                            if (IsPhonenumberField)
                            {
                                // Clears a stale allowed-characters message. The invalid field is
                                // still listed below as not filled.
                                field.CustomError = null;
                            }

                            notFilledFields.Add(field.DisplayName);
                        }
                        else
                        {
                            // check is phone number valid by allowed chars
                            if(IsPhonenumberField)
                            {
                                string phoneNumber = field.GetValue("");

                                // Only digits, space and the characters - / + # , are allowed. For
                                // example, "12-34/5" passes and "040abc" fails. An empty value is
                                // skipped here, because whether the field is required is already
                                // covered by ValidField.
                                if (!string.IsNullOrEmpty(phoneNumber) && !Regex.IsMatch(phoneNumber, "^[0-9-/+#, ]+$"))
                                {
                                    field.CustomError = _service.Lang("lng_checkphonenumber");
                                    notFilledFields.Add(field.DisplayName);
                                }
                                else
                                {
                                    field.CustomError = null;
                                }
                            }
                        }
                    }

                    // Order and offer checks run only when the chosen status is an order or offer
                    // status. Campaigns without products skip the product check entirely.
                    if (Status.IsOrderOrOffer(currentStatus))
                    {
                        if (ActiveCampaign.Products != null && ActiveCampaign.Products.Length > 0)
                        {
                            if (ActiveTask.ShowOrders)
                            {
                                allProductsHaveValues = ActiveTask.AllProductOrders.OrderHasProducts;
                                if (!allProductsHaveValues)
                                {
                                    notFilledFields.Add(_service.Lang("lng_products"));
                                }
                            }
                            else
                            {
                                // A disabled order view does not clear allProductsHaveValues. It
                                // only sets a message, and that message alone is enough to make
                                // isValid false below.
                                errorMsg = _service.Lang("lng_orderingnotactive");
                            }
                        }

                        foreach (var field in ActiveTask.SaleFields)
                        {
                            if (!field.ValidField)
                            {
                                notFilledFields.Add(field.DisplayName);
                            }
                            // A checkbox-text field with ModifyEnabled blocks saving even when
                            // every field is valid. The user is then asked to confirm the edit
                            // instead.
                            if (field is DynamicFormCheckboxTextViewModel && ((DynamicFormCheckboxTextViewModel)field).ModifyEnabled)
                            {
                                someFieldHasChanged = true;
                            }
                        }
                    }

                    if (Status.IsBooking(currentStatus))
                    {
                        if (ActiveCampaign.Resources != null && ActiveCampaign.Resources.Length > 0)
                        {
                            if (ActiveTask.ShowBookings)
                            {
                                // Booking times are compared only once resources are present.
                                // Equal start and end takes precedence over the general date
                                // check.
                                allResourcesHaveValues = ActiveTask.AllBookings.BookingHasResources;
                                if (!allResourcesHaveValues)
                                {
                                    notFilledFields.Add(_service.Lang("lng_resources"));
                                }
                                else
                                {
                                    DateTime endTime = ActiveTask.AllBookings.EndDate.GetDateTimeValue();
                                    if (DateTime.Equals(activeTask.AllBookings.StartDate.GetDateTimeValue(), endTime))
                                    {
                                        bookingErrorMsg = _service.Lang("lng_bookingtimesaresame");
                                    }
                                    else if (!activeTask.AllBookings.IsDatesValid)
                                    {
                                        bookingErrorMsg = _service.Lang("lng_invalidbookingtime");

                                    }
                                }
                            }
                            else
                            {
                                errorMsg = _service.Lang("lng_bookingnotactive");
                            }
                        }

                        foreach (var field in activeTask.BookingTemplateFields)
                        {
                            if (!field.ValidField)
                            {
                                notFilledFields.Add(field.DisplayName);
                            }
                        }

                        foreach (var field in activeTask.BookingExtraFields)
                        {
                            if (!field.ValidField)
                            {
                                notFilledFields.Add(field.DisplayName);
                            }
                            if (field is DynamicFormCheckboxTextViewModel && ((DynamicFormCheckboxTextViewModel)field).ModifyEnabled)
                            {
                                someFieldHasChanged = true;
                            }
                        }
                        // Start and end date fields are checked for every booking status, even
                        // when the campaign has no resources.
                        DynamicFormViewModel startDateField = ActiveTask.AllBookings.StartDate;
                        if (!startDateField.ValidField)
                        {
                            notFilledFields.Add(startDateField.DisplayName);
                        }

                        DynamicFormViewModel endDateField = ActiveTask.AllBookings.EndDate;
                        if (!endDateField.ValidField)
                        {
                            notFilledFields.Add(endDateField.DisplayName);
                        }
                    }

                    // The warning text follows a fixed priority: booking time error first, then
                    // the edit confirmation, then the ordering or booking-not-active message, then
                    // the list of missing fields. For example, with notFilledFields = [Name,
                    // Phone] and no other message, the text is lng_fieldsnotfilled formatted with
                    // "Name, Phone".
                    if ((notFilledFields.Count > 0 || !String.IsNullOrEmpty(errorMsg) || !String.IsNullOrEmpty(bookingErrorMsg)) || someFieldHasChanged)
                    {
                        string msg = String.Empty;
                        if (!String.IsNullOrEmpty(bookingErrorMsg))
                        {
                            msg = bookingErrorMsg;
                        }
                        else if (someFieldHasChanged)
                        {
                            msg = _service.Lang("lng_confirmationeditactive");
                        }
                        else {
                            msg = String.IsNullOrEmpty(errorMsg) ? String.Format(_service.Lang("lng_fieldsnotfilled"), String.Join(", ", notFilledFields)) : errorMsg;
                        }

                        isValid = false;
                        setWarningMessage(String.Empty, msg);
                    }
                    else if (WarningMessage != null)
                    {
                        // Hides a warning left over from an earlier failed evaluation once
                        // everything passes.
                        hideWarningMessage();
                    }

                    ActiveTask.UpdateConfirmations();
                }

                // A status whose Id is -1 counts as not chosen, the same as a null status.
                return canSave && isValid && currentStatus != null && currentStatus.Id != -1 && allProductsHaveValues && allResourcesHaveValues;
            }

            set
            {
                this.canSave = value;
                this.OnPropertyChanged("CanSave");
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public string CallCommand
        {
            get
            {
                // Stores a language key and translates it on every read, so callers set keys, not
                // display text.
                return _service.Lang(callCommand);
            }

            set
            {
                callCommand = value;
                OnPropertyChanged("CallCommand");
            }
        }

        public string CallStatus
        {
            get
            {
                return callStatus;
            }

            set
            {
                callStatus = value;
                OnPropertyChanged("CallStatus");
            }
        }

        public string CallDuration
        {
            get
            {
                return callDuration;
            }

            set
            {
                callDuration = value;
                OnPropertyChanged("CallDuration");
            }
        }

          public string UserName
          {
              get
              {
                  return ((User)ApplicationActivity.Instance.Worker).Name;
              }
          }

          public bool WorkTimeModuleEnabled
          {
              get
              {
               // A non-null status list enables the module even if the list is empty.
               if(((User)ApplicationActivity.Instance.Worker).WorkTimeStatuses != null)
                      return true;
               else
                      return false;
              }
          }



        public string AutoCallInfo
        {
            get
            {
                // Reads the stored preference _enableAutoCall, not AutoCallIsEnabled, which is a
                // separate flag.
                if (!_enableAutoCall)
                {
                    return _service.Lang("lng_autocallisdisabled");
                }

                return _service.Lang("lng_autocallisenabled");
            }
        }

        public bool AutoCallIsEnabled
        {
            get
            {
                return _autoCallIsEnabled;
            }

            set
            {
                if (_autoCallIsEnabled == value)
                {
                    return;
                }

                _autoCallIsEnabled = value;
                OnPropertyChanged("AutoCallIsEnabled");
            }
        }

        public bool EnableAutoCall
        {
            get
            {
                return _enableAutoCall;
            }

            set
            {
                if (_enableAutoCall == value)
                {
                    return;
                }

                _enableAutoCall = value;
                OnPropertyChanged("EnableAutoCall");
                OnPropertyChanged("AutoCallInfo");

                // Turning auto-call on while the phone is already hung up or busy starts the
                // call-ending timer at once, so the next call does not wait for another phone
                // event.
                if (_enableAutoCall)
                {
                    if (App.Phone.Status == Phone.PhoneStatus.Hangup || App.Phone.Status == Phone.PhoneStatus.Busy)
                    {
                        StartCallEndingTimer();
                    }
                }

                // Turning auto-call off always stops a pending call-ending timer and deferred dial.
                if (!_enableAutoCall)
                {
                    StopCallEndingTimer();
                    dialAgainWhenPhoneAvailable = false;
                }

                // Only real changes reach this log line, because an unchanged value returns early
                // above.
                Log.Instance.WriteLog("EnableAutoCall is set to " + value);
            }
        }

        public string CallNotification
        {
            get
            {
                return _callNotification;
            }

            set
            {
                if (_callNotification == value)
                {
                    return;
                }

                _callNotification = value;
                OnPropertyChanged("CallNotification");
            }
        }

        public bool RecordingClosure
        {
            get
            {
                return _recordingClosure;
            }

            set
            {
                _recordingClosure = value;
                OnPropertyChanged("RecordingClosure");
            }
        }

        public string ClosureButtonText
        {
            get
            {
                return _service.Lang(_closureButtonText);
            }

            set
            {
                // A null value keeps the previous key but still raises the change, which makes the
                // view read the translated text again.
                if (value != null)
                {
                    _closureButtonText = value;
                }

                OnPropertyChanged("ClosureButtonText");
            }
        }

        public ICommand ClosureButton
        {
            get
            {
                if (_closureButton == null)
                {
                    // Each press advances the closure state machine one step.
                    _closureButton = new RelayCommand(param => ChangeClosureStatus());

                }

                return _closureButton;
            }
        }

        public bool ClosureButtonEnabled
        {
            get
            {
                return _closureButtonEnabled;
            }

            set
            {
                if (_closureButtonEnabled != value)
                {
                    // Disabling the button while a closure is recording first stops that recording
                    // through the normal state change, so the end time is set before the button
                    // goes dark.
                    if (!value && closureStatus == ClosureStatus.Recording)
                    {
                        ChangeClosureStatus();
                    }

                    _closureButtonEnabled = value;
                    OnPropertyChanged("ClosureButtonEnabled");
                }
            }
        }

        public Visibility ClosureVisibility
        {
            get
            {
                return _closureVisibility;
            }

            set
            {
                _closureVisibility = value;
                OnPropertyChanged("ClosureVisibility");
            }
        }

        public ICommand SelectedCampaignChangedByUser
        {
            get
            {
                if (_selectedCampaignChangedByUser == null)
                {

                    // Marks the switch as user-made and drops tasks reserved for the previous
                    // campaign. Nothing happens before AllTasks exists.
                    _selectedCampaignChangedByUser = new RelayCommand(param =>
                    {
                        Log.Instance.WriteLog("User changed Campaign");
                        if (AllTasks != null)
                        {
                            AllTasks.CampaignSwitchedFromDropdown = true;
                            AllTasks.TaskReserve.ClearPendingTasks();
                        }
                    });

                }

                return _selectedCampaignChangedByUser;
            }
        }

        public ICommand ContactCardTabLostFocus
        {
            get
            {
                if (_contactCardTabLostFocus == null)
                {

                    _contactCardTabLostFocus = new RelayCommand(param =>
                    {

                        // Convert.ToBoolean returns false for a null parameter, so a missing
                        // parameter counts as a plain focus loss that stops the timer.
                        bool onCancel = Convert.ToBoolean(param);

                        // not on leave state and timer available
                        if (_forceCallTimer != null && !onCancel)
                        {
                            _forceCallTimer.Stop();
                        }

                    });

                }

                return _contactCardTabLostFocus;
            }
        }

        public ICommand ContactCardTabGotFocus
        {
            get
            {
                if (_contactCardTabGotFocus == null)
                {

                    _contactCardTabGotFocus = new RelayCommand(param =>
                    {
                        // The force-call timer is restarted only for a saved active task on a
                        // visible contact card with a working device, and only when it is not
                        // already running.
                        if (
                                _forceCallTimer != null &&
                                !_forceCallTimer.Enabled &&
                                ActiveTask != null &&
                                _taskIsSaved &&
                                ShowContactCardTab &&
                                !this.ProblemWithDevice
                            )
                        {
                            _forceCallTimer.Start();
                        }

                    });

                }

                return _contactCardTabGotFocus;
            }
        }

        public ICommand Call
        {
            get
            {
                if (_call == null)
                {
                    _call = new RelayCommand(
                        param => StartCallHandler(),
                        param => CanCall
                    );
                }

                return _call;
            }
        }

        public ICommand SetSelectedNumberValidity
        {
            get
            {
                if (_setSelectedNumberValidity == null)
                {

                    // Toggles the "not in use" flag for every entry whose Phone matches the active
                    // number. The new value is the inverse of the first match's flag. The code
                    // expects at least one entry to match activePhoneNumberStr.
                    _setSelectedNumberValidity = new RelayCommand(param =>
                    {
                        if (ActiveTask.AvailablePhoneNumbers != null)
                        {
                            List<ContactPhone> phoneCollection = ActiveTask.AvailablePhoneNumbers.Where(p => p.Phone == activePhoneNumberStr).ToList();
                            bool notInUse = !phoneCollection.First().NumberNotInUse;

                            foreach (var p in phoneCollection)
                                p.NumberNotInUse = notInUse;

                            IsActiveNumberInvalid = notInUse;
                            
                            // When the number has just been marked unusable during a busy signal,
                            // a new call is started.
                            if (notInUse)
                            {
                                if (App.Phone.Status == Phone.PhoneStatus.Busy) {
                                    StartCall(false);
                                }
                            }
                            // there was no available closing status
                           if (ActiveTask.AvailablePhoneNumbers.Where(p => !p.NumberNotInUse).ToList().Count == 0 && CurrentStatus == null)
                           {
                               // When no usable number remains and no status has been chosen, the
                               // first ending status counted as answered is picked. If there is no
                               // such status, FirstOrDefault leaves CurrentStatus null.
                               CurrentStatus = Statuses.FirstOrDefault(status => status.Action == Status.ActionType.Ending && status.CountAsAnswered == Status.Answered.Yes);

                           }

                        }

                    });
                }

                return _setSelectedNumberValidity;
            }
        }

        public ICommand AutoCallCommand
        {
            get
            {
                if (_autoCallCommand == null)
                {
                    _autoCallCommand = new RelayCommand(param =>
                    {
                        // Flips the stored preference through SetAutoCall rather than writing
                        // EnableAutoCall directly.
                        SetAutoCall(_enableAutoCall ? false : true);
                    });
                }

                return _autoCallCommand;
            }
        }

        public ICommand EndTaskCommand
        {
            get
            {
                if (_endTask == null)
                {
                    // Can run only while CanSave is true, so every requery also runs the
                    // validation and its warning side effects.
                    _endTask = new RelayCommand(param => EndTaskHandler(), param => CanSave);
                }

                return _endTask;
            }
        }

        public ICommand UpdateTaskCommand
        {
            get
            {
                if (_updateTask == null)
                {
                    _updateTask = new RelayCommand(
                        param => UpdateTask(),
                        param => CanUpdateContant
                    );
                }

                return _updateTask;
            }
        }

        public ICommand LogOut
        {
            get
            {
                if (_logOut == null)
                {
                    _logOut = new RelayCommand(param => DoLogout());
                }

                return _logOut;
            }
        }

        public ICommand ShowCampaignInfo
        {
            get
            {
                if (_showCampaignInfo == null)
                {
                    _showCampaignInfo = new RelayCommand(param => DisplayCampaignInfo());
                }

                return _showCampaignInfo;
            }
        }

        public ICommand OpenGuidesWindow
        {
            get
            {
                if (_openGuidesWindow == null)
                {
                    _openGuidesWindow = new RelayCommand(param => _service.OpenAsDialog(ZENTATROWindow.Guides));
                }

                return _openGuidesWindow;
            }
        }

        public ICommand ShowWorktimeView
        {
            get
            {
                if (_showWorktimeView == null)
                {
                    _showWorktimeView = new RelayCommand(param => DisplayWorktimeView());
                }

                return _showWorktimeView;
            }
        }

        public ICommand OpenMessagesView
        {
          get
          {
              if (_openMessagesView == null)
              {
                  _openMessagesView = new RelayCommand(param =>
                  {
                      // Clears the unread badge before the messages window opens.
                      NewMessageCount = null;
                      _service.OpenAsWindow(ZENTATROWindow.MessagesView);
                  });
              }

              return _openMessagesView;
          }
        }

        public ICommand OpenSettingsView
        {
            get
            {
                if (_openSettingsView == null)
                {
                    _openSettingsView = new RelayCommand(param => _service.OpenAsDialog(ZENTATROWindow.Settings));
                }

                return _openSettingsView;
            }
        }

        public ICommand OpenUserSummaryView
        {
            get
            {
                if (_openUserSummaryView == null)
                {
                    // Disabled until a campaign is active. OpenUserSummary checks for null again
                    // for direct callers.
                    _openUserSummaryView = new RelayCommand(
                        param => OpenUserSummary(),
                        param => (ActiveCampaign != null)
                    );
                }

                return _openUserSummaryView;
            }
        }

        public ICommand OpenNumpad
        {
            get
            {
                if (_openNumpad == null)
                {
                    _openNumpad = new RelayCommand(param => _service.OpenAsWindow(ZENTATROWindow.Numpad));
                }

                return _openNumpad;
            }
        }

        public ICommand OpenCallRequests
        {
            get
            {
                if (_openCallRequests == null)
                {
                    _openCallRequests = new RelayCommand(param => ToggleCallRequestPopup());
                }

                return _openCallRequests;
            }
        }

        public string CallRequestCount
        {
            get
            {
                return _callRequestCount;
            }

            set
            {
                if (_callRequestCount == value)
                {
                    return;
                }

                // The value must parse as an integer. Counts above 999 are stored as "999+", so
                // "1200" is shown as "999+". The early-return check compares the raw value with
                // the stored text, so a capped count never matches and is stored again on each
                // set.
                _callRequestCount = int.Parse(value) > 999 ? "999+" : value;
                OnPropertyChanged("CallRequestCount");
                OnPropertyChanged("HasCallRequests");
            }
        }

        public bool HasCallRequests
        {
            get
            {
                // False for null, empty or "0". Any other stored text, including "999+", counts as
                // having requests.
                return
                    !String.IsNullOrEmpty(CallRequestCount) &&
                    !CallRequestCount.Equals("0");
            }
        }

        /// <summary>
        /// Set Mute ON/OFF
        /// </summary>
        public ICommand SetMute
        {
            get
            {
                if (_setMute == null)
                {
                    _setMute = new RelayCommand(param =>
                    {
                        Mute();
                    });
                }

                return _setMute;
            }
        }

        public ICommand VolumeMouseLeave
        {
            get
            {
                if (_volumeMouseLeave == null)
                {
                    _volumeMouseLeave = new RelayCommand(param =>
                    {
                        _isVolumeSliderActive = false;
                    });
                }

                return _volumeMouseLeave;
            }
        }

        public ICommand VolumeMouseEnter
        {
            get
            {
                if (_volumeMouseEnter == null)
                {
                    _volumeMouseEnter = new RelayCommand(param =>
                    {
                        _isVolumeSliderActive = true;
                    });
                }

                return _volumeMouseEnter;
            }
        }

        /// <summary>
        /// Volume
        /// </summary>
        public float Volume
        {
            get
            {
                return _volume;
            }

            set
            {
                if (_volume == value)
                {
                    return;
                }

                _volume = value;

                // The device is not touched while the Settings window is open. A failed device
                // update opens the audio device dialog, but the new value is still stored and
                // announced.
                if (!_service.IsWindowOpen(ZENTATROWindow.Settings) && !App.Phone.SetVolume(_volume))
                {
                    _service.OpenAsDialog(ZENTATROWindow.DefaultAudioDevice);
                }

                OnPropertyChanged("Volume");
            }
        }

        /// <summary>
        /// Takes volume changes coming from outside the slider without calling the device again. It
        /// is skipped while the pointer is over the slider, so the value the user is dragging is
        /// not overwritten.
        /// </summary>
        private void SetVolume(float newVolume)
        {
            if (_volume != newVolume && !_isVolumeSliderActive)
            {
                _volume = newVolume;
                OnPropertyChanged("Volume");
            }
        }

        public bool IsMuted
        {
            get
            {
                return _isMuted;
            }

            set
            {
                if (_isMuted == value)
                {
                    return;
                }

                _isMuted = value;
                OnPropertyChanged("IsMuted");
            }
        }

        /// <summary>
        /// Toggles the device mute only. IsMuted is updated separately by whoever reports the new
        /// mute state.
        /// </summary>
        private void Mute()
        {
            bool muteToggled = App.Phone.ToggleMute();

            if (!muteToggled)
            {
                _service.OpenAsDialog(ZENTATROWindow.DefaultAudioDevice);
            }
        }

        #endregion

        #region View interaction methods

        protected override void OnDispose()
        {
            CleanUp();
        }

        private void OpenUserSummary()
        {
            if (ActiveCampaign != null)
            {
                // Passes the active campaign and the full campaign list as the dialog's arguments,
                // in that order.
                _service.OpenAsDialog(ZENTATROWindow.UserSummary, new object[] { ActiveCampaign, Campaigns });
            }
        }

        #endregion

        #region Call recording

        /// <summary>
        /// Clears both closure times with DateTime.MinValue, the value SetClosureText and
        /// CreateClosureFile treat as "not set".
        /// </summary>
        private void ResetClosureAfterTask()
        {
            closureStatus = ClosureStatus.Idle;
            closureStartPosition = closureEndPosition = DateTime.MinValue;
            SetClosureText();
        }

        public void ResetTaskPhoneCall()
        {
            _taskPhoneCall = new TaskPhoneCall();
        }

        /// <summary>
        /// Idle shows the lng_closure key. Recording shows whole seconds elapsed so far; for
        /// example, a start 7.8 seconds ago shows "(7)". Stopped shows the recorded length. A
        /// non-empty overrideText replaces all of these. The result goes through ClosureButtonText,
        /// which translates it on read.
        /// </summary>
        private void SetClosureText(string overrideText = null)
        {
            string txt = "lng_closure";

            if (string.IsNullOrEmpty(overrideText))
            {
                switch (closureStatus)
                {
                    case ClosureStatus.Idle:
                        break;
                    case ClosureStatus.Recording:
                        if (!closureStartPosition.Equals(DateTime.MinValue))
                        {
                            txt = string.Format("({0})", ((int)(DateTime.Now - closureStartPosition).TotalSeconds).ToString());
                        }
                        break;
                    case ClosureStatus.Stopped:
                        if (!closureStartPosition.Equals(DateTime.MinValue) && !closureEndPosition.Equals(DateTime.MinValue))
                        {
                            txt = string.Format("({0})", ((int)(closureEndPosition - closureStartPosition).TotalSeconds).ToString());
                        }
                        break;
                }
            }
            else
            {
                txt = overrideText;
            }

            ClosureButtonText = txt;
        }

        private void ChangeClosureStatus()
        {
            switch (closureStatus)
            {
                case ClosureStatus.Idle:
                    // Idle to Recording: the start is taken from the local clock.
                    closureStartPosition = DateTime.Now;
                    closureStatus = ClosureStatus.Recording;
                    RecordingClosure = true;
                    break;
                case ClosureStatus.Recording:
                    closureEndPosition = DateTime.Now;

                    // A press within the same whole second counts as no recording. Both times are
                    // cleared and the state returns to Idle instead of Stopped.
                    if ((int)(closureEndPosition - closureStartPosition).TotalSeconds > 0)
                    {
                        closureStatus = ClosureStatus.Stopped;
                    }
                    else
                    {
                        closureStatus = ClosureStatus.Idle;
                        closureEndPosition = DateTime.MinValue;
                        closureStartPosition = DateTime.MinValue;
                    }

                    RecordingClosure = false;
                    break;
                case ClosureStatus.Stopped:
                    // Stopped: recording again needs the user's confirmation. A null or false
                    // dialog result keeps the existing closure.
                    object retBool = _service.OpenAsDialog(ZENTATROWindow.ClosureRecord);

                    if (retBool != null && ((bool)retBool) == true)
                    {
                        closureStartPosition = DateTime.Now;
                        closureEndPosition = DateTime.MinValue;
                        closureStatus = ClosureStatus.Recording;
                        RecordingClosure = true;

                        if (_taskPhoneCall != null)
                        {
                            // Re-recording replaces the earlier closure, so the audio already
                            // queued for this call's request item is handed to
                            // SearchAndDestroyClosureAudio.
                            App.API.SearchAndDestroyClosureAudio(_taskPhoneCall.RequestItemId);
                        }
                    }

                    break;
            }

            SetClosureText();
        }

        /// <summary>
        /// Blocks the calling thread until the encoder's exit handler has queued the upload, an
        /// exception occurs, or 30 seconds pass. If CallDuration does not parse as an integer,
        /// nothing sets the event and the wait runs to its timeout.
        /// </summary>
        private void CreateClosureFile(TaskPhoneCall model, Data.Status.Answered answered, PhoneCallEndedEventArgs e)
        {
            Log.Instance.WriteLog("CREATE CLOSURE ENTERED");
            // syncEvent is a ManualResetEvent, so it is reset before each closure starts.
            syncEvent.Reset();
            try
            {
                int originalDuration = 0;

                DateTime taskPhoneCallStarttime = Utils.ConvertStringToDateTime(_taskPhoneCall.CallStartTime);
                DateTime closureStartTime = closureStartPosition;
                DateTime closureEndTime = closureEndPosition;

                if (int.TryParse(model.CallDuration, out originalDuration))
                {
                    // Converts the closure start into an offset within the recorded file. Example:
                    // the call starts at 10:00:00 and the closure at 10:01:40, giving 100 s. With
                    // CallDuration 130 and e.Duration 120, 10 s are subtracted, so closureStart is
                    // 90.
                    int closureStart = (int)(closureStartTime - taskPhoneCallStarttime).TotalSeconds;
                    closureStart -= originalDuration - e.Duration;

                    int closureEnd = e.Duration;

                    // Without a valid end the closure runs to the end of the file. Otherwise,
                    // continuing the example, an end at 10:02:00 gives 20 + 90 = 110. That is
                    // capped at e.Duration, 120, and closureDuration becomes 20.
                    if (!closureEndTime.Equals(DateTime.MinValue) && closureEndTime > closureStartTime)
                    {
                        closureEnd = (int)(closureEndPosition - closureStartTime).TotalSeconds;
                        closureEnd += closureStart;

                        if (closureEnd > e.Duration)
                        {
                            closureEnd = e.Duration;
                        }
                    }

                    int closureDuration = closureEnd - closureStart;

                    // The trim reads lastCall.wav in the recordings directory and writes the slice
                    // to a new WAV name supplied by the phone. The phone must be a GSMPhone for
                    // these casts to succeed.
                    string closureWavFileName = ((GSMPhone)App.Phone).GetWavFilename();
                    ((GSMPhone)App.Phone).TrimWavFile(Utils.AppRecordingsDir() + "lastCall.wav", closureWavFileName, TimeSpan.FromSeconds(closureStart), TimeSpan.FromSeconds(closureEnd));

                    Log.Instance.WriteLog("Closure file created, converting started");
                    // Assumes the encoder writes its output beside the input, with the .ogg
                    // extension in place of .wav.
                    string oggFileName = closureWavFileName.Replace(".wav", ".ogg");

                    var process = new Process
                    {
                        StartInfo = { WindowStyle = ProcessWindowStyle.Hidden, FileName = "oggenc2.exe", Arguments = ('\"' + closureWavFileName + '\"') },
                        EnableRaisingEvents = true
                    };

                    // Runs when the encoder process exits, after Start returns. The WAV slice is
                    // deleted and the OGG is queued with the task, number, closure times and
                    // answered state, and then the waiting thread is released.
                    process.Exited += delegate(object processSender, EventArgs ea)
                    {
                        File.Delete(closureWavFileName);

                        var requestParameters =
                        JObject.FromObject(
                            new {
                                    v = App.API.Key,
                                    id = activeTask.Task.Id,
                                    closure_start = Utils.DateTimeToMySQL(closureStartTime),
                                    number = e.PhoneNumber,
                                    start_time = Utils.DateTimeToMySQL(closureStartTime),
                                    end_time = Utils.DateTimeToMySQL(closureEndTime),
                                    duration = closureDuration,
                                    call_duration = closureDuration,
                                    answered = answered.ToString(),
                                    is_incoming = (_taskPhoneCall.IsIncoming ? 1 : 0),
                                    closure_file = "true"                                   
                                }
                        );

                        App.API.AddFileForTask(_taskPhoneCall.RequestItemId, oggFileName, requestParameters, true);
                        Log.Instance.WriteLog("converting done, file added to requestQueue");

                        syncEvent.Set();
                    };

                    process.Start();
                }
            }
            catch (Exception ex)
            {
                Log.Instance.WriteLog("Exception While creating closure audio");
                Log.Instance.logException(ex);
                // Releases the wait at once on failure, so the caller is not held for the full
                // timeout.
                syncEvent.Set();
            }

            syncEvent.WaitOne(30000);
            Log.Instance.WriteLog("CREATE CLOSURE DONE");
        }
        #endregion

        #region Event handlers

        public bool DoGetTasks
        {
            set
            {
                _doGetTasks = value;
            }
        }

        private void SetClosureVisibility()
        {
            // Reads the campaign's RecordClosure setting. The campaign must be set before this is
            // called.
            ClosureVisibility = (activeCampaign.RecordClosure) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void cacheCurrentTaskIfNeeded()
        {
            // Caches only an unsaved task that has a current call item and call record.
            if (!_taskIsSaved && ActiveCallItem != null && _taskPhoneCall != null)
            {
                // do not call "task has changes" as normal, because original value not saved (that is the whole purpose :) )
                bool hadUnsavedChanges = ActiveTask.TaskHasUnsavedChanges;
                // The unsaved-changes flag is read before caching and written back after, so
                // caching leaves it as it was.
                ActiveTask.CacheTask(_taskPhoneCall);
                cacheControl.Update(ActiveCallItem, false);
                ActiveTask.TaskHasUnsavedChanges = hadUnsavedChanges;
            }
        }

        /// <summary>
        /// Returns false on every path. When the user confirms, shutdown goes on through
        /// LogoutAndDestroy instead of the normal window close.
        /// </summary>
        public override bool CanCloseApplication()
        {
            if (!ConfirmCloseWindow())
            {
                return false;
            }

            if (IsAlive) {
                CleanUp();
            }

            // Runs before the logout flag and LogoutAndDestroy, so the queued rows are offered for
            // upload while the session is still valid.
            WaitForUploads();

            App.API.LogoutInitiated = true;

            // Tells mediator colleagues that the application is closing, with true as the payload,
            // before the logout tears things down.
            base.Mediator.NotifyColleagues<bool>("Sovellus on sulkeutumassa!", true);
            LogoutAndDestroy();

            return false;
        }

        /// <summary>
        /// Before the logout: the upload dialogs stay open while rows wait in the queues, whose
        /// rows the server takes only with the session's api key.
        /// </summary>
        private void WaitForUploads()
        {
            // Each dialog opens only when its own queue still holds entries, and the task queue is
            // handled before the time-tracking queue.
            if (App.API.RequestQueue.getTasksWaitingForUpload() > 0)
            {
                _service.OpenAsDialog(ZENTATROWindow.UploadTasks);
            }

            if (App.API.TimetrackRequestQueue.getTimetrackEntriesWaitingForUpload() > 0)
            {
                _service.OpenAsDialog(ZENTATROWindow.UploadTimeTrack);
            }
        }

        public bool ConfirmCloseWindow()
        {

            if (ActiveTask != null && ActiveTask.TaskHasUnsavedChanges)
            {
                var result = _service.OpenAsDialog(ZENTATROWindow.CloseDialog);
                // A null or false dialog result means cancel. The task is kept and closing stops.
                if (result == null || !(bool)result)
                {
                    return false;
                }

                // A confirmed answer discards the unsaved changes before closing goes ahead.
                UndoCurrentTask();

                // Reached only after a true result, so this always returns true.
                return (bool)result;
            }

            return true;
        }

        /// <summary>
        /// Handles an external contact request. The contact is built first, but the request is
        /// dropped when there is no active task or the task has unsaved changes, so current edits
        /// are never replaced.
        /// </summary>
        private void namedPipeData_OnRequest(List<KeyValuePair<string, string>> urlData)
        {
            var urlContact = CreateContactFromUrlData(urlData);
            if (ActiveTask == null || ActiveTask.TaskHasUnsavedChanges)
            {
                return;
            }

            // Invoke runs the work on the UI thread and waits for it to finish before the handler
            // returns.
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                // The "call" key is matched case-insensitively. A missing value or one that is not
                // a boolean leaves isCall false, because Convert.ToBoolean returns false for null
                // and the FormatException for other text is swallowed.
                var callStr = urlData.FirstOrDefault(x => x.Key.ToLower().Equals("call")).Value;
                bool isCall = false;
                try
                {
                    isCall = Convert.ToBoolean(callStr);
                }
                catch { }
                BringToFront();
                AllTasks.CreateAndShowContact(urlContact, isCall);
            }));
        }

        /// <summary>
        /// The "telnumber" key is matched exactly and with its case. Every other pair is applied
        /// through SetContactValue in list order. If the key appears twice, the last value wins.
        /// </summary>
        private Contact CreateContactFromUrlData(List<KeyValuePair<string, string>> urlData)
        {
            var contact = new Contact();
            var telNumber = string.Empty;
            foreach (var item in urlData)
            {
                if (item.Key.Equals("telnumber"))
                {
                    telNumber = item.Value;
                }
                else
                {
                    contact = SetContactValue(contact, item);
                }
            }

            // The number is stored only after the other values are applied, under whatever phone
            // field key GetPhonenumberFieldKey finds. When it finds none, the number is dropped.
            if (!string.IsNullOrEmpty(telNumber))
            {
                string phonenumberFieldKey = GetPhonenumberFieldKey(contact);
                if (!string.IsNullOrEmpty(phonenumberFieldKey))
                {
                    contact = SetContactValue(contact, new KeyValuePair<string, string>(phonenumberFieldKey, telNumber));
                }
            }
            return contact;
        }


        #endregion
    }
}
