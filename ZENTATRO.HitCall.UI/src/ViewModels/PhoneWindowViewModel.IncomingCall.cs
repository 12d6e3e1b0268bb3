/*
 * Handles the phone's incoming-call event. Every call plays the ringtone and locks campaign
 * switching first. If no call is connected, it resets the shared incoming-call data and caches the
 * current task. It then saves a temporary history item, opens the call viewer and asks the server
 * for the caller's contact and campaign; the callback fills that same item in and updates the
 * cache. If a call is already connected and call waiting is enabled, it shows an unanswered-call
 * popup instead. It caches a separate unanswered item, and when the server answers it fills the
 * popup's task and adds a missed call to history.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZENTATRO.HitCall.Mvvm;
using ZENTATRO.HitCall.Telephony;
using ZENTATRO.HitCall.Net;
using ZENTATRO.HitCall.Data;
using System.Windows;
using System.Windows.Threading;
using NAudio.Wave;
using ZENTATRO.HitCall.UI;
using PhoneStatus = ZENTATRO.HitCall.Telephony.Phone.PhoneStatus;

namespace ZENTATRO.HitCall.UI.ViewModels { 
    internal partial class PhoneWindowViewModel : ViewModelBase {

        private enum ClosureStatus { Idle, Recording, Stopped };

        /// <summary>
        /// Builds one call record, marked incoming and stamped with the start time in MySQL format,
        /// which both branches below store in their history items.
        /// </summary>
        private void IncomingCall(object sender, PhoneIncomingCallEventArgs e)
        {
            // The ringtone starts before the status check, so it also plays when the user is
            // already on a call.
            PlayRingtone();

            TaskPhoneCall call = new TaskPhoneCall();
            call.IsIncoming = true;
            call.CallStartTime = Utils.DateTimeToMySQL(DateTime.Now);
            call.PhoneNumber = e.PhoneNumber;

            // Campaign changes are blocked for every incoming call, in both branches.
            CanChangeCampaign = false;

            // With no active campaign, 0 is sent to the server and used as the default campaign id
            // of any task created below.
            int activeCampaignId = ActiveCampaign != null ? ActiveCampaign.Id : 0; // Jos kampanja on otettu käyttöön

            // Connected means the user is already talking, so the new call is handled as a waiting
            // call rather than replacing the current one.
            if (App.Phone.Status != PhoneStatus.Connected)
            {
                // Clears the contact, task and history item of a previous incoming call; the
                // server callback later tests HasHistoryItem on this object to decide which
                // campaign to keep.
                _incomingCallData.ResetData();

                if(App.IsGSMPhone())
                {
                    GSMPhone gPhone = (GSMPhone)App.Phone;
                    gPhone.CheckRecording();
                }

                // The task of the active call item is cached before the incoming item takes its
                // place.
                if (ActiveCallItem != null)
                {
                    App.Log.WriteLog("CACHE TASK " + ActiveTask.Task.Id);
                    Console.WriteLine("CACHE TASK " + ActiveTask.Task.Id);
                    cacheCurrentTaskIfNeeded();
                }
                
                CanCall = true;
                
                // The number is logged only in its PhoneNumberToStars form.
                Log.Instance.WriteLog("INCOMING CALL AT " + Utils.PhoneNumberToStars(e.PhoneNumber));
                

                // The first status text shows only the raw number; the server callback may later
                // add the contact's name.
                CallStatus = string.Format("{0}: {1}", _service.Lang("lng_incomingcall"), call.PhoneNumber);

                // Placeholder item with zero ids whose contact holds only the phone number; the
                // server callback changes this same object, which is why it is kept in a field.
                _incomingCallItem = new CallHistoryItem(0, 0, new Contact { Phone = call.PhoneNumber }, null, call, null);

                // Save temporary history item
                cacheControl.Add(_incomingCallItem);

                // The phone raises the event on its own thread; the window is made on the UI thread.
                Application.Current.Dispatcher.Invoke(new Action(() => _service.OpenAsWindow(ZENTATROWindow.PhoneCallViewer, _incomingCallItem)));

                // Suoritetaan pyyntö palvelimelle välitetyn puhelinnumeron perusteella
                App.API.QueryContactAndCampaign(
                    call.PhoneNumber, activeCampaignId,
                    (Contact contact, Campaign campaign, List<Note> notes, Task task) =>
                    {
                        // Runs when the server answers, possibly after the call has ended.
                        SetCampaignExternalData(campaign);

                        List<object> data = new List<object>();
                        data.Add(contact);
                        data.Add(campaign);
                        Mediator.NotifyColleagues("Saapuvan puhelun kontakti haettu palvelimelta puhelinnumeron perusteella", data);

                        // The status text gets the contact name only while the phone is still
                        // connecting or connected on an incoming call, so a late reply does not
                        // overwrite the status of a finished call.
                        if (App.Phone.Status == PhoneStatus.Connecting || App.Phone.Status == PhoneStatus.Connected)
                        {
                            /* Vain silloin kun saatiin kontakti palvelimelta */
                            if (App.Phone.IsIncomingCall && contact != null && !String.IsNullOrEmpty(contact.ToString()))
                                CallStatus = string.Format("{0}: {1} {2}", _service.Lang("lng_incomingcall"), contact.ToString(), e.PhoneNumber);
                        }

                        // The field is checked again here because it is read when the reply
                        // arrives, not when the request was made.
                        if (_incomingCallItem != null)
                        {
                            // Contact data received from server -
                            // Update incoming contact and task
                            if (contact != null)
                            {
                                _incomingCallItem.Contact = contact;

                                // Contact not found from the server
                                // Let's show the received phone number when the contact isn't found
                                // NEW BEHAVIOUR - Get phone number straight to contact
                                if(contact.Id == 0)
                                {
                                    Log.Instance.WriteLog("incomingcall contact not found");
                                    SetIncomingCallPhoneNumber(e.PhoneNumber, _incomingCallItem.Contact);
                                }

                                // A server task with a positive id is used as it is, and the
                                // history item is tied to that id.
                                if (task != null && task.Id > 0)
                                {
                                    _incomingCallData.ContactId = contact.Id;
                                    _incomingCallData.IncomingTask = task;

                                    _incomingCallItem.TaskId = task.Id;

                                    if (task.Id == 0)
                                        Log.Instance.WriteLog("incomingcall has no task id");
                                }
                                else
                                {
                                    // NEW BEHAVIOUR - Find latest history item and create task out of it.
                                    // Find incoming task candidate (Has been called during last 24 hours)
                                    Log.Instance.WriteLog("Searhing task from callhistory");
                                    // Without a server task, the latest history item for this
                                    // contact and number is looked up; its campaign and notes
                                    // replace the item's, and a task is derived from it.
                                    CallHistoryItem item = CallHistory.GetHistoryItem(contact.Id, call.PhoneNumber);
                                    if (item != null && item.Campaign != null)
                                    {
                                        Task incomingTask = CallHistory.GetTaskFromHistoryItem(item, true);
                                        if (incomingTask != null)
                                        {
                                            _incomingCallData.ContactId = contact.Id;
                                            _incomingCallData.IncomingTask = incomingTask;
                                            _incomingCallData.HistoryItem = item;

                                            _incomingCallItem.Campaign = item.Campaign;
                                            _incomingCallItem.Notes = item.Notes;
                                            _incomingCallItem.TaskId = 0;

                                            //That's really important. Not doing this causes task duplication, /
                                            //and call in the wrong task.
                                            _incomingCallData.HistoryItem.TaskId = 0;
                                            _incomingCallData.IncomingTask.Id = 0;
                                        }
                                        else
                                            Log.Instance.WriteLog("Incomingcall task not found");
                                    }
                                    else
                                        Log.Instance.WriteLog("History item not found");
                                }
                            }


                            // The server's campaign and notes are applied only when no history
                            // item was found, including when the contact is null; a found history
                            // item keeps its own campaign and notes.
                            if (!_incomingCallData.HasHistoryItem())
                            {
                                // Add historydata for correct campaign
                                // Otherwise history item already has correct campaign
                                _incomingCallItem.Campaign = campaign;
                                _incomingCallItem.Notes = notes;
                            }

                            // Overwrites the cached entry added before the request with the
                            // filled-in item.
                            cacheControl.Update(_incomingCallItem); // Save task
                        }
                    }
                );
            }
            else
            {
                // When the call-waiting setting is not "1", a second call gets nothing beyond the
                // ringtone and the campaign lock.
                if (App.Settings.UsingSetting("enable_call_waiting_service", "1"))
                {
                    Log.Instance.WriteLog("INCOMING CALL AT " + Utils.PhoneNumberToStars(e.PhoneNumber) + " USER ALREADY HAS AN ACTIVE CALL");

                    // The popup opens with no task; the server callback assigns vm.Task later.
                    NotifyUnansweredCallPopUpViewModel vm = new NotifyUnansweredCallPopUpViewModel(_service,
                                                                                                    _service.Lang("lng_unanswered_call"),
                                                                                                    e.PhoneNumber,
                                                                                                    null);

                    _service.OpenAsPopUp(vm);

                    // The waiting call is recorded at once as unanswered and ended.
                    call.Answered = false;
                    call.CallEndTime = Utils.DateTimeToMySQL(DateTime.Now);

                    // A separate item is used, so the ongoing call's _incomingCallItem and
                    // _incomingCallData stay unchanged.
                    CallHistoryItem tempItem = new CallHistoryItem(0, 0, new Contact { Phone = e.PhoneNumber }, null, call, null);

                    // Save temporary history item
                    cacheControl.Add(tempItem);

                    // Suoritetaan pyyntö palvelimelle välitetyn puhelinnumeron perusteella
                    App.API.QueryContactAndCampaign(
                        e.PhoneNumber, activeCampaignId,
                        (Contact contact, Campaign campaign, List<Note> notes, Task task) =>
                        {
                            // The missed call's own data, so the ongoing call's incoming data
                            // stays as it is.
                            IncomingCallData missedCallData = new IncomingCallData();
                            //Set notify view parameters
                            if (contact != null && contact.Id > 0)
                            {
                                // The popup's contact name is set through the UI dispatcher,
                                // queued asynchronously.
                                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                                    new System.Action(() =>
                                    {
                                        if (vm != null && !String.IsNullOrEmpty(contact.ToString()))
                                        {
                                            vm.ContactName = contact.ToString();
                                        }
                                    }));

                                tempItem.Contact = contact;

                                // Without a server task, a new task is created with the active
                                // campaign id; it is replaced only when history yields a task.
                                if (task == null)
                                {
                                    // Find incoming task candidate (Has been called during last 24 hours)
                                    Log.Instance.WriteLog("Searhing task from callhistory");
                                    CallHistoryItem item = CallHistory.GetHistoryItem(contact.Id, call.PhoneNumber);

                                    task = new Task();
                                    task.CampaignId = activeCampaignId;

                                    if (item != null && item.Campaign != null)
                                    {
                                        Task incomingTask = CallHistory.GetTaskFromHistoryItem(item, true);

                                        missedCallData.ContactId = contact.Id;
                                        missedCallData.IncomingTask = incomingTask;
                                        missedCallData.HistoryItem = item;

                                        if (incomingTask != null)
                                        {
                                            task = incomingTask;
                                        }

                                        // AddHistoryData returns the item filled from the history
                                        // item, so the reference is reassigned; ids are then
                                        // zeroed as in the branch above.
                                        tempItem = CallHistoryViewModel.AddHistoryData(tempItem, missedCallData.HistoryItem);
                                        tempItem.TaskId = 0;

                                        missedCallData.HistoryItem.TaskId = 0;
                                    }
                                    else
                                    {
                                        Log.Instance.WriteLog("Incomingcall task not found");
                                        task.Contact = contact;
                                    }
                                }
                                else
                                {
                                    missedCallData.ContactId = contact.Id;
                                    missedCallData.IncomingTask = task;
                                    tempItem.TaskId = task.Id;
                                }

                                // A null server campaign falls back to the active one, which may
                                // also be null.
                                if (campaign == null)
                                    campaign = activeCampaign;

                                // A DialAfter other than DateTime.MinValue marks the task as a
                                // redial.
                                bool redial = !task.DialAfter.Equals(DateTime.MinValue);
                                vm.Task = new ListTaskViewModel(_service, task, campaign, redial);
                            }
                            else
                            {
                                // Reached when the contact is null or its id is 0 or less; a null
                                // contact is replaced by an empty one so that the number can be
                                // stored on it.
                                Log.Instance.WriteLog("incomingcall contact and task not found");
                                if (contact == null)
                                    contact = new Contact();

                                SetIncomingCallPhoneNumber(e.PhoneNumber, contact);
                                task = new Task();
                                task.CampaignId = activeCampaignId;
                                task.Contact = contact;

                                campaign = activeCampaign;
                                vm.Task = new ListTaskViewModel(_service, task, campaign);
                            }
                            // The item is saved once with its final campaign, then the reference
                            // is dropped and the missed-call entry is added synchronously on the
                            // UI thread.
                            if (tempItem != null)
                            {
                                tempItem.Campaign = campaign;

                                cacheControl.Update(tempItem);

                                tempItem = null;

                                Application.Current.Dispatcher.Invoke(
                                        DispatcherPriority.Normal,
                                        new Action(() => { CallHistory.AddMissedIncomeCall(); }));
                            }
                        }
                    );
                }
            }
        }
    }
}
