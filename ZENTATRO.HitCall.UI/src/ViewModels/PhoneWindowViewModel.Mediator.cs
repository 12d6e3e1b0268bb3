/*
 * Connects mediator messages and phone events to the phone window's view model, so that task
 * lookups, contact-list buttons, incoming calls, call-history restores and settings changes all
 * update the same active task and call state. Most handlers replace ActiveTask and _taskPhoneCall,
 * then set the Can* flags the view binds to. A call requested for a task that is not active is
 * remembered in _pendingTaskForCall; when the task-fetch result carries the same task id,
 * StartRequestedCall dials it. If the phone is busy, dialAgainWhenPhoneAvailable is set and the
 * idle handler dials later. CreateMediatorListeners must run before any of these messages are
 * sent, or they reach no handler here.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using ZENTATRO.HitCall.Mvvm;
using ZENTATRO.HitCall.UI.Classes;
using ZENTATRO.HitCall.Data;
using ZENTATRO.HitCall.Telephony;
using ZENTATRO.HitCall.Database;

namespace ZENTATRO.HitCall.UI.ViewModels
{
    partial class PhoneWindowViewModel : ViewModelBase
    {
        #region MediatorListeners

        /// <summary>
        /// Registers one handler per message key; each handler is a closure over this view model,
        /// so it reads and changes the shared task, call and flag state directly.
        /// </summary>
        private void CreateMediatorListeners()
        {
            // Handles the result of fetching a task: the payload is either a TaskErrorType giving
            // the reason no task came back, or a TaskViewModel; any other payload type makes the
            // cast below throw.
            base.Mediator.Register("Tehtävän kaikki tiedot haettu http-pyyntönä.", (Action<object>)delegate(object taskParam)
            {
                TaskViewModel task = null;
                // Defaults to NotFound, so a null payload shows the same message as a task that no
                // longer exists.
                TaskErrorType errorType = TaskErrorType.NotFound;
                CurrentStatus = null;
                if (taskParam != null)
                {
                    // A boxed enum reports its own enum type from GetType, so this exact
                    // comparison separates error codes from task objects.
                    if (taskParam.GetType().Equals(typeof(TaskErrorType)))
                    {
                        errorType = (TaskErrorType)taskParam;
                    }
                    else
                    {
                        task = (TaskViewModel)taskParam;
                    }
                }
                // Controls are re-enabled first; the no-task branch below switches calling and
                // saving off again.
                CanChangeCampaign = true;
                CanUpdateContant = true;
                CanCall = true;
                if (task == null || task.Task == null)
                {
                    CanCall = false;
                    CanSave = false;
                    CanViewCallLists = true;
                    CanChangePhoneNumber = false;
                    AllTasks.CanNavigateContacts = true;
                    string noTaskMessage;

                    // Each error code picks its own localized message; any value not listed falls
                    // back to the not-found text.
                    switch (errorType)
                    {
                        case TaskErrorType.NotFound:
                            noTaskMessage = _service.Lang("lng_tasknolongerexistserror");
                            break;
                        case TaskErrorType.InvalidCallTime:
                            noTaskMessage = _service.Lang("lng_invalidtaskcalltimeerror");
                            break;
                        case TaskErrorType.TaskIsLocked:
                            noTaskMessage = _service.Lang("lng_taskislocked");
                            break;
                        case TaskErrorType.TaskHasChanged:
                            noTaskMessage = _service.Lang("lng_taskhavechanged");
                            break;
                        default:
                            noTaskMessage = _service.Lang("lng_tasknolongerexistserror");
                            break;
                    }

                    SetNotifyMessage(string.Empty, noTaskMessage);

                    // With an open active campaign and auto-fetch on, the next task is requested
                    // at once. Setting AutoGetTask back to true and returning skips the reset at
                    // the end, so the next fetch result also continues the auto flow.
                    if (ActiveCampaign != null && ActiveCampaign.IsOpen)
                    {
                        if (AutoGetTask == true)
                        {
                            _allTasks.GetNextTask();
                            AutoGetTask = true;
                            return;
                        }
                        else
                        {
                            // Changed open tasks are reloaded only while the call lists tab is
                            // hidden.
                            if (!ShowCallListsTab)
                            {
                                AllTasks.GetAllChangedOpenTasks(false);
                            }
                        }
                    }
                    else
                    {
                        // Campaign missing or closed: auto mode drops the current task; manual
                        // mode either switches from the call lists to the contact card or drops
                        // the task and reloads active tasks silently.
                        if (AutoGetTask == true)
                        {
                            AllTasks.RemoveCurrentTask(false);
                        }
                        else
                        {
                            if (ShowCallListsTab == true)
                            {
                                ShowContactCardTab = true;
                            }
                            else
                            {
                                AllTasks.RemoveCurrentTask(true);
                                AllTasks.GetActiveTasksSilent();
                            }
                        }
                       
                    }
                }
                else
                {
                    // An active task whose contact id is zero or below is cleaned up before it is
                    // replaced. This dereferences activeTask.Task without a null check.
                    if (activeTask != null && activeTask.Task.Contact.Id <= 0)
                    {
                        activeTask.CleanUp();
                    }
                    // A task counts as a redial when DialAfter holds anything other than
                    // DateTime.MinValue; the flag is passed to SetActiveTask as ignoreHideNotes.
                    bool isRedial = !task.Task.DialAfter.Equals(DateTime.MinValue);

                    SetActiveTask(_service, task, ActiveCampaign, isRedial);
                    // Nothing is dialled while a call is already starting.
                    if (ActiveTask != null && CallStarting == false)
                    {
                        RefreshUIBeforeCall();
                        // With auto-call on, the task is dialled synchronously on the UI
                        // dispatcher. If calling is not allowed yet, the dial-again flag makes the
                        // idle handler dial once the phone is free.
                        if (CanCall && EnableAutoCall)
                        {
                            Application.Current.Dispatcher.Invoke((Action)(delegate
                            {
                                StartCallHandler();

                            }), DispatcherPriority.Normal, null);
                        }
                        else if (!CanCall && EnableAutoCall)
                        {
                            dialAgainWhenPhoneAvailable = true;
                        }
                        else
                        {
                            // Without auto-call, the fetched task is dialled only when it is the
                            // task a contact-list call button asked for. The pending request is
                            // cleared first so a later fetch result for the same id does not dial
                            // twice.
                            if (_pendingTaskForCall != null && _pendingTaskForCall.Task.Id == ActiveTask.Task.Id)
                            {
                                _pendingTaskForCall = null;
                                StartRequestedCall();
                            }
                        }
                    
                    }
                    else
                    {
                        // No active task was produced: the contact card is disabled and the call
                        // lists are shown, unless a call is already starting.
                        if (!this.CallStarting)
                        {
                            this.CanViewContactCard = false;
                            this.ShowCallListsTab = true;
                        }
                    }
                }
                // Reached on every path except the early auto-fetch return, so auto-fetch lasts
                // for one result at a time.
                AutoGetTask = false;
            }
            );

            // Call button in the contact list. Every request starts a fresh TaskPhoneCall. A task
            // other than the active one is shown and stored as pending with calling disabled, and
            // it is dialled later when the fetch handler matches its id. The already active task
            // is dialled at once.
            base.Mediator.Register("Käyttäjä painanut kontaktilistan 'soita'-painiketta.", (Action<ListTaskViewModel>)delegate(ListTaskViewModel task)
            {
                if (task != null)
                {
                    _taskPhoneCall = new TaskPhoneCall();
                    if (activeTask == null || task.Task.Id != ActiveTask.Task.Id)
                    {
                        Console.WriteLine("Requested call for task " + task.Name);
                        _pendingTaskForCall = task;
                        // The view model is built directly here, so sale data is not parsed and
                        // notes are not forced visible, unlike the call-request variant below.
                        ActiveTask = new ActiveTaskViewModel(_service, task.Task, ActiveCampaign);
                        CanCall = false;
                        ShowContactCardTab = true;
                    }
                    else
                    {
                        StartRequestedCall();
                    }
                }
            }
           );
            // Same flow for the call-request list, but the task goes through SetActiveTask with
            // ignoreHideNotes true, which also parses sale data for tasks with Sale status.
            base.Mediator.Register("Käyttäjä painanut kontaktilistan 'soita'-painiketta soittopyyntö-listasta.", (Action<ListTaskViewModel>)delegate(ListTaskViewModel task)
            {
                if (task != null)
                {
                    _taskPhoneCall = new TaskPhoneCall();
                    if (activeTask == null || task.Task.Id != ActiveTask.Task.Id)
                    {
                        Console.WriteLine("Requested call for task " + task.Name);
                        _pendingTaskForCall = task;
                        SetActiveTask(_service, task, ActiveCampaign, true);
                        CanCall = false;
                        ShowContactCardTab = true;
                    }
                    else
                    {
                        StartRequestedCall();
                    }
                }
            }
           );
            // Magnifier button: shows the task's contact card without dialling. Calling is
            // disabled only when the task changes, while the call object is reset and the card tab
            // opened even for a null payload.
            base.Mediator.Register("Käyttäjä painanut kontaktilistan suurennuslasista.", (Action<TaskViewModel>)delegate(TaskViewModel task)
            {
                if (task != null)
                {
                    if (activeTask == null || task.Task.Id != ActiveTask.Task.Id)
                    {
                        ActiveTask = new ActiveTaskViewModel(_service, task.Task, this.activeCampaign);
                        CanCall = false;
                    }
                }
                _taskPhoneCall = new TaskPhoneCall();
                ShowContactCardTab = true;
            });
            // Call-request list variant of the magnifier, building the task through SetActiveTask
            // with ignoreHideNotes true.
            base.Mediator.Register("Käyttäjä painanut kontaktilistan suurennuslasista soittopyyntö-listasta.", (Action<TaskViewModel>)delegate(TaskViewModel task)
            {
                if (task != null)
                {
                    if (activeTask == null || task.Task.Id != ActiveTask.Task.Id)
                    {
                        SetActiveTask(_service, task, activeCampaign, true);
                        CanCall = false;
                    }
                }
                _taskPhoneCall = new TaskPhoneCall();
                ShowContactCardTab = true;
            });
            // Rejecting an incoming call: the ringtone stops and the rejected number is stored on
            // the pending incoming item with Answered false. The phone is hung up even when
            // callInfo or its call is null.
            base.Mediator.Register("Käyttäjä kieltäytyi vastaamaasta puheluun.", (Action<CallHistoryItem>)delegate(CallHistoryItem callInfo)
           {
               StopRingtone();
               Log.Instance.WriteLog("INCOMING CALL ABOUT TO BE DISCARDED");
               string phone = string.Empty;
               if (callInfo != null && callInfo.Call != null)
               {
                   phone = callInfo.Call.PhoneNumber;
                   CallStatus = string.Format(_service.Lang("lng_incomingcallrejected"), phone);
                   if (_incomingCallItem != null)
                   {
                       _incomingCallItem.Call.Answered = false;
                       _incomingCallItem.Call.PhoneNumber = phone;
                   }
               }
               App.Phone.HangUp();
               Log.Instance.WriteLog("INCOMING CALL DISCARDED");
           }
           );

            // Answering an incoming call. The caller is matched against the active task; if the
            // caller is someone else, the current call item is saved and a new active task is
            // built from the incoming data. The call object is then marked as an answered incoming
            // call and the phone answers.
            base.Mediator.Register("Käyttäjä haluaa vastata puheluun.", (Action<CallHistoryItem>)delegate(CallHistoryItem callInfo)
           {
               Log.Instance.WriteLog("INCOMING CALL ABOUT TO BE ANSWERED");
               // Stored history data for the caller is merged into callInfo before any of its
               // fields are read.
               if (_incomingCallData.HasHistoryItem())
               {
                   callInfo = CallHistoryViewModel.AddHistoryData(callInfo, _incomingCallData.HistoryItem);
               }

               if (callInfo != null && callInfo.Call != null)
               {

                   App.Phone.IsIncomingCall = true;
                   // A task applies only when the caller's contact is known and the incoming data
                   // holds a task for that contact id.
                   bool hasTask = callInfo.Contact != null && _incomingCallData.HasTask(callInfo.Contact.Id);
                   string answered_number = callInfo.Call.PhoneNumber;

                   CallStatus = string.Format(_service.Lang("lng_incomingcallanswered"), answered_number);

                   if (callInfo.Campaign == null)
                   {
                       callInfo.Campaign = this.activeCampaign;
                   }
                   if (callInfo.Campaign != null && callInfo.Contact != null)
                   {
                       Log.Instance.WriteLog("ANSWERED INCOMING CALL, CAMPAIGN AND CONTACT OK");
                       // Stays true unless the active task is rebuilt from the history item, which
                       // keeps its loaded bookings from being reset further down.
                       bool dataOverride = true;

                       ContactPhone newPhone = null;
                       // The number is looked up among the active task's numbers, first as given
                       // and then with the area code toggled. A missing ActiveTask raises an
                       // exception that is logged here, which leaves newPhone null and treats the
                       // caller as a different contact.
                       try
                       {
                           newPhone = ActiveTask.AvailablePhoneNumbers.FirstOrDefault(p => p.Phone.Equals(answered_number, StringComparison.InvariantCultureIgnoreCase));
                           if (newPhone == null)
                           {
                               newPhone = ActiveTask.AvailablePhoneNumbers.FirstOrDefault(p => p.Phone.Equals(Utils.toggleAreaCode(answered_number), StringComparison.InvariantCultureIgnoreCase));
                           }
                       }
                       catch (Exception e)
                       {
                           Log.Instance.WriteLog("Recoverable Exception when trying to match incoming number to active contact");
                           Log.Instance.logException(e);
                       }


                       // A caller not found on the active contact means the current call item is
                       // pushed to _unfinishedTasks and a new task is built. The exception is a
                       // number equal to the current active number, which keeps the current task.
                       bool pushActiveToStack = (newPhone == null ? true : false);
                       if (newPhone == null && answered_number.Equals(this.activePhoneNumberStr, StringComparison.InvariantCultureIgnoreCase))
                       {
                           pushActiveToStack = false;
                       }
                       // Assigned only after the comparison above, which needs the previous
                       // number.
                       ActivePhoneNumberStr = answered_number;
                       if (ActiveCallItem != null && pushActiveToStack)
                       {
                           _unfinishedTasks.Push(ActiveCallItem);
                           ActiveCallItem = null;
                       }
                       // When setActiveCampaign returns false and the caller's campaign id differs
                       // from the active one, the incoming task data is dropped and the call
                       // continues under the active campaign as a task with no task data.
                       if (!setActiveCampaign(callInfo.Campaign))
                       {
                           if (callInfo.Campaign != null && activeCampaign != null && activeCampaign.Id != callInfo.Campaign.Id)
                           {
                               hasTask = false;
                               _incomingCallData.ResetData();
                           }
                           callInfo.Campaign = activeCampaign;
                       }
                       else
                       {
                           // campaign same as latest call, no need to change tasklist
                           // but overwrite task number not to get the outgoing call
                           if (!pushActiveToStack)
                           {
                               pushActiveToStack = true;
                           }
                       }

                       // The new active task comes from one of four sources: the history item, a
                       // sale (parsed through a temporary TaskViewModel for sales and products),
                       // the incoming task as is, or, with no task, a new Task with id 0 that
                       // carries the caller's contact and notes.
                       if (pushActiveToStack)
                       {
                           if (hasTask)
                           {
                               bool isRedial = _incomingCallData.TaskIsRedial();
                               
                               if (_incomingCallData.HasHistoryItem())
                               {
                                   dataOverride = false;
                                   ActiveTask = new ActiveTaskViewModel(_service, _incomingCallData.IncomingTask, _incomingCallData.HistoryItem, isRedial) ;
                               }
                               else
                               {
                                   if (_incomingCallData.IncomingTask.Status == Task.TaskStatus.Sale && _incomingCallData.IncomingTask.sale != null)
                                   {
                                       TaskViewModel tmpTask = new TaskViewModel(_service, _incomingCallData.IncomingTask, callInfo.Campaign, isRedial);
                                       tmpTask.ParseSalesData(_incomingCallData.IncomingTask.sale);
                                       ActiveTask = new ActiveTaskViewModel(_service, _incomingCallData.IncomingTask, activeCampaign, tmpTask.Sales, tmpTask.ProductList, isRedial);
                                       Status offerStatisChanged = new Status();
                                       offerStatisChanged.Action = Status.ActionType.PhoneStatisChanged;
                                       // Sends the same outcome-changed notice as SetActiveTask
                                       // does when it loads a sale.
                                       Mediator.NotifyColleagues("Lopputulos vaihdettu.", offerStatisChanged);
                                   }
                                   else
                                   {
                                       ActiveTask = new ActiveTaskViewModel(_service, _incomingCallData.IncomingTask, callInfo.Campaign, isRedial);
                                   }
                               }
                               
                           }
                           else
                           {
                               Task newtask = new Task();
                               newtask.Id = 0;
                               newtask.CampaignId = callInfo.Campaign.Id;
                               newtask.Contact = callInfo.Contact;
                               newtask.Notes = callInfo.Notes;
                               ActiveTask = new ActiveTaskViewModel(_service, newtask, callInfo.Campaign);
                           }
                       }
                       // Set on both paths, so the answered call becomes the active call item even
                       // when the task is kept.
                       ActiveCallItem = callInfo;
                       // For a new task, the incoming call object becomes the current call and
                       // gets a request item id from StartTask. The second argument is true only
                       // with an access token and a campaign using an external service. A kept
                       // task instead goes through InitializeModelBeforeCall.
                       if (pushActiveToStack)
                       {
                            _taskPhoneCall = callInfo.Call;
                           _taskPhoneCall.RequestItemId = App.API.StartTask(activeTask.Task.Id, App.API.AccessToken != null && activeTask.Campaign.HasExternalService);
                       }
                       else
                       {
                           InitializeModelBeforeCall();
                       }
                       // These flags are set on whichever call object is now current; the start
                       // time is stored as a MySQL-formatted string.
                       _taskPhoneCall.IsIncoming = true;
                       _taskPhoneCall.Answered = true;
                       _taskPhoneCall.CallStartTime = Utils.DateTimeToMySQL(DateTime.Now);
                       // The incoming item is pointed at the same call object, so later changes
                       // show up in both.
                       if (_incomingCallItem != null)
                       {
                           _incomingCallItem.Call = _taskPhoneCall;
                       }

                       // For a redial task the redial time is rebuilt from DialAfter's hour and
                       // minute and its comment; the last argument is true when the task has a
                       // user id above 0. A non-redial task clears it, and with no task it is left
                       // as it was.
                       if (hasTask)
                       {
                           if (_incomingCallData.TaskIsRedial())
                           {
                               _currentRedialTime = null;
                               DateTime dialTime = ActiveTask.Task.DialAfter;                               
                               _currentRedialTime = new RedialTime
                                           (dialTime,
                                           dialTime.ToString("HH"),
                                           dialTime.ToString("mm"),
                                           ActiveTask.Task.DialAfterComment
                                           , (ActiveTask.Task.UserId > 0));
                           }
                           else
                           {
                               _currentRedialTime = null;                              
                           }
                       }

                       // The call item is cached before answering; auto-call is then turned off,
                       // which both the fetch handler and the idle handler check.
                       cacheControl.Update(this.ActiveCallItem, false);
                       App.Phone.Answer();

                       EnableAutoCall = false;

                       OnCall();

                       if (_service.IsWindowOpen(ZENTATROWindow.CallHistoryWarningWindow))
                       {
                           _service.CloseWindow(ZENTATROWindow.CallHistoryWarningWindow);
                       }
                       CurrentStatus = null;

                       // The bookings reset is queued on the dispatcher without waiting, and it is
                       // skipped when the task came from the history item.
                       if (this.ActiveTask != null && this.ActiveTask.AllBookings != null && dataOverride)
                       {
                           Application.Current.Dispatcher.BeginInvoke((Action)(delegate
                         {
                             this.ActiveTask.AllBookings.ResetData();

                         }), DispatcherPriority.Normal, null);
                       }
                       // While answering a known task the campaign cannot be changed.
                       CanChangeCampaign = !hasTask;
                       Log.Instance.WriteLog("INCOMING CALL STARTED");

                   }

               }
           }
           );
            // Restores an unfinished call from the call history as the active task. item is
            // dereferenced without a null check.
            base.Mediator.Register("Käyttäjä asettanut puheluhistoriasta kesken jääneen taskin aktiiviseksi", (Action<CallHistoryItem>)delegate(CallHistoryItem item)
           {
               Log.Instance.WriteLog("RESTORING TASK FROM CACHE TO ACTIVE!");
               if (item.Campaign == null)
               {
                   Log.Instance.WriteLog("Cached task has no campaign info, Campaign set from activecampaign");
                   item.Campaign = activeCampaign;
               }
               else
               {
                   // A cached campaign whose order flag was never set gets OrdersActive true.
                   if (!item.Campaign.IsOrdersActiveSet())
                   {
                       item.Campaign.OrdersActive = true;
                   }
               }
               if (item.Campaign != null && item.Contact != null)
               {
                   // If setActiveCampaign returns false, the restored item takes the currently
                   // active campaign.
                   if (!setActiveCampaign(item.Campaign, true))
                   {
                       item.Campaign = activeCampaign;
                   }
                   SetCampaignExternalData(item.Campaign);
                   // The task is rebuilt from the history item, keeping its earlier sale and
                   // booking ids and marking it as coming from call history.
                   Task task = new Task();
                   task.Id = item.TaskId;
                   task.CampaignId = item.Campaign.Id;
                   task.Contact = item.Contact;
                   task.Notes = item.Notes;
                   task.oldSaleId = item.Call.SaleId;
                   task.oldBookingId = item.Call.BookingId;
                   task.MoveListContactId = item.MoveListContactId;
                   task.FromCallHistory = true;
                   ActiveTask = new ActiveTaskViewModel(_service, task, item, false);
                   // A contact with no numbers gets the history item's number as its only one, so
                   // an active number can always be picked below.
                   if (activeTask.AvailablePhoneNumbers.Count == 0)
                   {
                       ContactPhone cphone = new ContactPhone(item.Phonenumber, "phone", "Puhelin");
                       ObservableCollection<ContactPhone> cphones = new ObservableCollection<ContactPhone>();
                       cphones.Add(cphone);
                       ActiveTask.AvailablePhoneNumbers = cphones;
                   }
                   ActiveCallItem = item;
                   ActivePhonenumber = activeTask.AvailablePhoneNumbers.FirstOrDefault(p => p.Phone == item.Phonenumber);
                   if (ActivePhonenumber == null)
                   {
                       ActivePhonenumber = new ContactPhone(item.Phonenumber, "phone", _service.Lang("lng_phone"));
                   }
                   ShowContactCardTab = true;
                   // The history call object becomes the current call again and is flagged as
                   // coming from history.
                   _taskPhoneCall = item.Call;
                   _taskPhoneCall.FromCallHistory = true;
                   CanChangeStatus = true;
                   // The outcome is restored by status id; if no status matches, null is passed
                   // on.
                   setCurrentStatus(statuses.FirstOrDefault(s => s.Id == item.Outcome));

                   CanUpdateContant = false;
                   CanSave = true;
                   CanViewContactCard = true;
                   CanViewCallHistory = true;
                   if (ActiveCallItem != null)
                   {
                       // ActiveCallItem was just set above, so the saved flag mirrors the history
                       // item's Completed value.
                       _taskIsSaved = ActiveCallItem.Completed;
                   }
               }
           }
           );
            base.Mediator.Register("Avaa soittopyyntö popup-ikkuna",
          (Action<string>)delegate(string c)
          {
              this.openCallRequestPopUpWindow();
          }
          );

            // The count is passed on together with whether it is above zero.
            base.Mediator.Register("Hae lukemattomat viestit palvelimelta", (Action<int>)delegate(int count)
            {
                    this.HandleNewMessageCount(count > 0, count);
            }
            );

            // Settings-window changes for network mode, transport and audio devices are forwarded
            // to the helpers below.
            base.Mediator.Register("Käyttäjä on vaihtanut Verkon tilan asetusta", (Action<SystemMode>)((SystemMode mode) => ChangeSystemMode(mode)));

            base.Mediator.Register("Käyttäjä on vaihtanut Kuljetusprotokollan", (Action<TransportProtocol>)((TransportProtocol transport) => ChangeTransportProtocol(transport)));
            base.Mediator.Register("Käyttäjä on vaihtanut toistolaitetta", (Action<DeviceListItem>)((DeviceListItem device) => ChangeOutDevice(device)));

            base.Mediator.Register("Käyttäjä on vaihtanut soittoäänen toistolaitetta", (Action<DeviceListItem>)((DeviceListItem device) => ChangeRingtoneDevice(device)));

            base.Mediator.Register("Käyttäjä on vaihtanut nauhoituslaitetta", (Action<DeviceListItem>)((DeviceListItem device) => ChangeInDevice(device)));

            // The ringtone player is swapped on the dispatcher without waiting; a null file is
            // ignored.
            base.Mediator.Register("Käyttäjä on vaihtanut soittoääntä", (Action<AudioFile>)delegate(AudioFile audioFile)
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)(delegate
                {
                    if (audioFile != null)
                    {
                        ringtonePlayer.Dispose();
                        ringtonePlayer.SetAudio(audioFile);
                    }
                }), DispatcherPriority.Normal, null);
            }
            );

            // The notification player is reloaded only when the key or volume differs from the
            // current selection.
            base.Mediator.Register("Käyttäjä on vaihtanut äänimerkkiä", (Action<NotificationFile>)delegate(NotificationFile newNotificationFile)
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)(delegate
                {
                    if (newNotificationFile != null)
                    {
                        if (newNotificationFile.Key != this._selectedNotification.Key || newNotificationFile.Volume != this._selectedNotification.Volume)
                        {
                            this._selectedNotification = newNotificationFile;
                            this._soundPlayer.SetFileStream(AudioResource.GetStream(this._selectedNotification.Key));
                            this._soundPlayer.SetVolume(this._selectedNotification.Volume);
                        }
                    }
                }), DispatcherPriority.Normal, null);
            }
            );

            // Opens a popup listing call requests that are due soon. ActiveCampaign is read
            // without a null check.
            base.Mediator.Register("Käyttäjällä on soittopyyntöjä, joiden soittoaika on lähiaikoina", 
                (Action<List<ListTaskViewModel>>)delegate(List<ListTaskViewModel> list) {
                    NotifyCallRequestPopUpViewModel vm = new NotifyCallRequestPopUpViewModel(this._service, list);
                    vm.TotalCount = string.Format(_service.Lang("lng_upcomingcallrequests"), list.Count);
                    vm.ActiveCampaignName = ActiveCampaign.Name;
                    vm.PublicCallRequestsIncluded = App.Settings.UsingSetting("include_public_call_requests", "1");
                    _service.OpenAsPopUp(vm);
                });

            // Server update result: controls are re-enabled either way. A null task means the
            // update failed; otherwise the call history entry is updated from the active task, the
            // returned task and the current call.
            base.Mediator.Register("Task ja kontaktin tiedot päivitetty palvelimelle.", (Action<Task>)delegate(Task task)
            {
                AllTasks.CanNavigateContacts = true;
                CanViewCallLists = true;
                CanChangeCampaign = true;
                CanUpdateContant = true;
                CanCall = true;
                string updateMessage;
                if (task == null)
                {
                    updateMessage = _service.Lang("lng_customerupdatefailed");
                }
                else
                {
                    updateMessage = _service.Lang("lng_customerupdated");
                    this._callHistory.UpdateHistoryInfo(this.ActiveTask, task, this._taskPhoneCall);
                }
                SetNotifyMessage(string.Empty, updateMessage);
            });
            // Raises change notices for properties whose text depends on the language, so bindings
            // read them again.
            base.Mediator.Register("Käyttäjä on vaihtanut sovelluksen kielen asetusikkunasta", (Action<string>)delegate(string newlang)
            {
                OnPropertyChanged("CallCommand");
                OnPropertyChanged("AutoCallInfo");
                OnPropertyChanged("ClosureButtonText");
            }
            );

            // The unread-SMS timer runs only while SMS messages are shown.
            base.Mediator.Register("Sms viestien näyttäminen", (Action<bool>)delegate(bool showSmsMessages)
            {
                App.Phone.ShowSmsMessages = showSmsMessages;
                if (this._timerUnreadSms != null)
                {
                    this._timerUnreadSms.Enabled = showSmsMessages;
                }

            }
            );

        }
        #endregion

        #region Device & Notificaiton Handling
        /// <summary>
        /// Ignored until the ringtone player exists.
        /// </summary>
        private void ChangeRingtoneDevice(DeviceListItem device)
        {
            if (ringtonePlayer != null)
            {
                ringtonePlayer.ChangeDeviceNumber(device.DeviceNumber);
            }
        }

        /// <summary>
        /// Output device changes apply only while the phone is online, and the notification player
        /// is moved to the same device through SoundPlayerDevice.
        /// </summary>
        private void ChangeOutDevice(DeviceListItem device)
        {
            if (App.Phone.IsOnline)
            {
                App.Phone.ChangeOutDevice(device);
                SoundPlayerDevice = device.DeviceNumber;
            }
        }

        /// <summary>
        /// Input device changes apply only while the phone is online.
        /// </summary>
        private void ChangeInDevice(DeviceListItem device)
        {
            if (App.Phone.IsOnline)
            {
                App.Phone.ChangeInDevice(device);
            }
        }

        /// <summary>
        /// The out device number is looked up once from the saved device name and then cached; the
        /// setter updates the cache and the notification player.
        /// </summary>
        public int SoundPlayerDevice
        {
            get
            {
                if (!_selectedOutDevice.HasValue)
                {
                    var deviceName = App.Settings["selected_out_device_name"];
                    _selectedOutDevice = App.Phone.GetSelectedDeviceNumber(DeviceType.Out, deviceName);
                }

                return _selectedOutDevice.Value;
            }

            set
            {
                _selectedOutDevice = value;

                if (_soundPlayer != null)
                {
                    _soundPlayer.SetDevice(value);
                }
            }
        }

        /// <summary>
        /// Nothing plays when the notification is set to Mute. Errors are logged and not rethrown,
        /// so the connect handling goes on.
        /// </summary>
        private void PlayConnectedSound()
        {
            try
            {
                if (_selectedNotification.Key != NotificationKey.Mute)
                {
                    _soundPlayer.Play();
                }
            }
            catch (Exception e)
            {
                Log.Instance.WriteLog("Failed to play connected sound");
                Log.Instance.logException(e);
            }
        }

        #endregion
        #region Active Task
        /// <summary>
        /// Builds ActiveTask with the active campaign. A task with Sale status and sale data has
        /// its sales and products parsed first and an outcome-changed notice sent; without sale
        /// data the failure is logged and a plain task is built.
        /// </summary>
        private void SetActiveTask(IDialogService service, TaskViewModel task, Campaign campaign, bool ignoreHideNotes)
        {
            if (task.Task.Status == Task.TaskStatus.Sale)
            {
                if (task.Task.sale != null)
                {
                    task.ParseSalesData(task.Task.sale);
                    ActiveTask = new ActiveTaskViewModel(_service, task.Task, activeCampaign, task.Sales, task.ProductList, ignoreHideNotes);
                    Status offerStatisChanged = new Status();
                    offerStatisChanged.Action = Status.ActionType.PhoneStatisChanged;
                    Mediator.NotifyColleagues("Lopputulos vaihdettu.", offerStatisChanged);
                }
                else
                {
                    Log.Instance.WriteLog("FAILED TO INITIALIZE OFFER - NO SALE INFORMATION");
                    ActiveTask = new ActiveTaskViewModel(_service, task.Task, activeCampaign, ignoreHideNotes);
                }
            }
            else
            {
                ActiveTask = new ActiveTaskViewModel(_service, task.Task, activeCampaign, ignoreHideNotes);
            }
        }

        #endregion

        #region Phone Command

        /// <summary>
        /// Dials only when calling is allowed and the phone is Idle; otherwise CallStarting is
        /// cleared and the dial-again flag lets the idle handler dial later.
        /// </summary>
        private void StartRequestedCall()
        {
            RefreshUIBeforeCall();
            if (CanCall && App.Phone.Status == Phone.PhoneStatus.Idle)
            {
                Application.Current.Dispatcher.Invoke((Action)(delegate
                {
                    StartCallHandler();
                }), DispatcherPriority.Normal, null);
            }
            else
            {
                CallStarting = false;
                this.dialAgainWhenPhoneAvailable = true;
            }
        }
        #endregion

        #region PhoneEvents

        /// <summary>
        /// The raw level is bucketed: 99 gives 0, 20 and above give 20, 10 to 19 give 10, 1 to 9
        /// give 1, and anything else gives 0. For example, 15 gives 10. A level of 0 starts the
        /// no-signal timer and any other level stops it.
        /// </summary>
        private void phone_SignalLevelChanged(object sender, PhoneEventArgs e)
        {
            this.SignalInfo = e.SignalLevel.ToString();
            if (e.SignalLevel == 99)
            {
                this.SignalLevel = 0;
            }
            else if (e.SignalLevel >= 20)
            {
                this.SignalLevel = 20;
            }
            else if (e.SignalLevel >= 10)
            {
                this.SignalLevel = 10;
            }
            else if (e.SignalLevel > 0)
            {
                this.SignalLevel = 1;
            }
            else
            {
                this.SignalLevel = 0;
            }

            if(this.SignalLevel > 0 && this.SignalLevel < 99)
            {
                StopAndDisposeNoSignalTimer();
            }
            else
            {
                StartNoSignalTimer();
            }
        }

        /// <summary>
        /// Switches on App.Phone.Status, not on the event arguments; statuses not listed change
        /// nothing. Afterwards command CanExecute states are queried again.
        /// </summary>
        private void phone_StatusChanged(object sender, PhoneEventArgs e)
        {
            switch (App.Phone.Status)
            {
                case Phone.PhoneStatus.Connecting:
                    {
                        HandlePhoneStatusChangedToConnecting();
                        break;
                    }
                case Phone.PhoneStatus.Connected:
                    {
                        HandlePhoneStatusChangedToConnected();
                        break;
                    }
                case Phone.PhoneStatus.Hangup:
                    {
                        HandlePhoneStatusChangedToHangup();
                        break;
                    }
                case Phone.PhoneStatus.Idle:
                    {
                        HandlePhoneStatusChangedToIdle();
                        break;
                    }
                case Phone.PhoneStatus.Offline:
                    {
                        HandlePhoneStatusChangedToOffline();
                        break;
                    }
            }
            CommandManager.InvalidateRequerySuggested();
        }

        private void HandlePhoneStatusChangedToOffline()
        {
            CallConnected = null;
            Log.Instance.WriteLog("PHONE OFFLINE.");
            CanOpenMessages = true;
            CallStatus = _service.Lang("lng_noconnection");
            CallCommand = "lng_call";
        }

        /// <summary>
        /// Idle re-enables calling. A pending dial-again request dials at once. Otherwise, when
        /// auto-call is on, the call was ended by the timer and the status asks to check call
        /// history, saving is disabled, the popups are closed synchronously and the task is ended.
        /// </summary>
        private void HandlePhoneStatusChangedToIdle()
        {
            CallConnected = null;
            Log.Instance.WriteLog("PHONE IDLE.");
            CanOpenMessages = true;
            CallStatus = null;
            CallCommand = "lng_call";
            CanCall = true;
            CallStarting = false;

            if (dialAgainWhenPhoneAvailable && CanCall)
            {
                Application.Current.Dispatcher.Invoke((Action)(delegate
                {
                    StartCallHandler();
                }), DispatcherPriority.Normal, null);
            }
            else if (this.EnableAutoCall && this._callEndedByTimer && this.CurrentStatus != null && this.CurrentStatus.Action == Status.ActionType.CheckCallHistory)
            {
                this.SaveIsEnabled = false;
                Log.Instance.WriteLog("Save task triggered by autocallend feature");
                Application.Current.Dispatcher.Invoke((Action)(delegate
                {
                    this._service.CloseSelectivePopUps();
                    Log.Instance.WriteLog("PopUps closed");
                }), DispatcherPriority.Normal, null);

                EndTask();
            }
        }

        /// <summary>
        /// During hang-up, calling and messages are blocked and the command shows the wait text.
        /// </summary>
        private void HandlePhoneStatusChangedToHangup()
        {
            CallConnected = null;
            StopHangUpTimer();
            ClosureButtonEnabled = false;
            Log.Instance.WriteLog("HANGUP CALL");
            CanOpenMessages = false;
            CallCommand = ("lng_wait");
            CanCall = false;
        }

        private void HandlePhoneStatusChangedToConnected()
        {
            StopRingtone();
            // The sound and the release notice happen only on the first Connected event of a call;
            // repeated Connected events skip them.
            if (!CallConnected.HasValue || !CallConnected.Value)
            {
                CallConnected = true;
                PlayConnectedSound();
                // The call's recording replaces lastCall.wav, so the player lets go of it until
                // "Uusi äänitiedosto on luotu." tells that the new one is ready.
                Mediator.NotifyColleagues<string>("Lopeta äänitiedoston toisto ja vapauta käyttämäsi resurssit.", null);
            }
            ClosureButtonEnabled = true;
            Log.Instance.WriteLog("CALL CONNECTED.");
            CanOpenMessages = false;
            // The status text names the incoming caller and number, or the dialled number for an
            // outgoing call.
            StopCallEndingTimer();
            if (App.Phone.IsIncomingCall)
            {
                string incomingcallStr = _service.Lang("lng_incomingcall");
                if (_incomingCallItem != null && _incomingCallItem.Contact != null)
                {
                    incomingcallStr = incomingcallStr + ": " + _incomingCallItem.Contact + " " + _incomingCallItem.Call.PhoneNumber;
                }
                else
                {
                    // With no incoming item, nothing follows the colon, since concatenating a null
                    // string adds nothing.
                    incomingcallStr = incomingcallStr + ": " + (_incomingCallItem != null ? _incomingCallItem.Call.PhoneNumber : null);
                }
                CallStatus = incomingcallStr;
            }
            else
            {
                CallStatus = string.Format(_service.Lang("lng_callstarted") + ": {0}", activePhoneNumberStr);
            }
            CallCommand = "lng_hangup";
            CallStarting = false;
            // The current outcome status is cleared once the call is connected.
            ChangeCurrentStatus(null);
        }

        #endregion
    }
}
