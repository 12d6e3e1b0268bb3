using ZENTATRO.HitCall.Data;
using ZENTATRO.HitCall.Mvvm;
using ZENTATRO.HitCall.Net;
using ZENTATRO.HitCall.Telephony;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace ZENTATRO.HitCall.UI.ViewModels
{
	partial class PhoneWindowViewModel : ViewModelBase
	{
		private void HandlePhoneStatusChangedToConnecting()
		{
			CallConnected = false;
			Log.Instance.WriteLog("CONNECTING CALL..");

			CanOpenMessages = false;
			if (App.Phone.IsIncomingCall)
			{
				CallDuration = null;
				CallStatus = string.Format(_service.Lang("lng_incomingcall") + ": {0}", activePhoneNumberStr);
				var activity = ApplicationActivity.Instance.Worker.IncomingCall();
				ApplicationActivity.Instance.Start(activity);
				App.API.SendApplicationActivity(activity);
			}
			else
			{
				CallStatus = string.Format(_service.Lang("lng_calling") + ": {0}", activePhoneNumberStr);
				if (!canCall)
				{
					Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => { CanCall = true; }));
				}
			}
			CallCommand = "lng_hangup";
		}

		private Contact SetIncomingCallPhoneNumber(string phonenumber, Contact contact)
		{
			string phoneFieldKey = GetPhonenumberFieldKey(contact);
			if (!string.IsNullOrEmpty(phoneFieldKey))
			{
				contact = SetContactValue(contact, new KeyValuePair<string, string>(phoneFieldKey, phonenumber));
			}
			return contact;
		}

#if INCOMING_CALL_A
		private void CheckAndWakeComputer()
		{
			try
			{
				if (ScreenSaver.GetScreenSaverRunning())
				{
					Log.Instance.WriteLog("Killing screensaver");
					ScreenSaver.KillScreenSaver();
				}
			}
			catch (Exception ex)
			{
				Log.Instance.WriteLog("Failed to detect and kill screensaver");
				Log.Instance.logException(ex);
			}
		}

		private void phone_IncomingCall(object sender, PhoneIncomingCallEventArgs e)
		{
			CheckAndWakeComputer();

			// Everything below runs synchronously on the UI thread. The caller's thread waits
			// until the popup is shown and the loop has finished.
			Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
			{
				int timesFetched = 40;
				Contact contact = null;
				// The loop tries at most 40 times. Online each try starts a contact search.
				while (timesFetched > 0 && contact == null)
				{
					timesFetched--;
					if (e.PhoneNumber != null)
						contact = App.Database.LoadWithPhone<Contact>(App.API.Key, e.PhoneNumber);

					if (contact != null)
						break;

					if (!offlineMode)
					{
						if (contact == null)
						{
							// The search callback only updates the local cache. The contact is
							// picked up on a later pass of this loop, when LoadWithPhone finds the
							// refreshed row.
							App.API.SearchContacts(cacheControl.GetLatestContactSearchUpdatedDatetime(), ZENTATRO.HitCall.Data.Utils.DateTimeToMySQL(DateTime.Now), new API.GetContactSearchCallback((List<Contact> removedContacts, List<Contact> updatedContacts, List<Contact> unchangedContacts) =>
							{
								if (removedContacts != null && removedContacts.Count > 0)
								{
									cacheControl.DeleteLocalContacts(removedContacts);
								}

								if (updatedContacts != null && updatedContacts.Count > 0)
								{
									cacheControl.SaveLocalContacts(updatedContacts);
								}
								if (unchangedContacts != null && unchangedContacts.Count > 0)
								{
									cacheControl.UpdateExistingContacts(unchangedContacts);

								}
							}), e.PhoneNumber);
						}
					}
					else
					{
						// This sleep runs inside the Dispatcher.Invoke delegate, so the UI thread
						// is blocked while it waits for the local lookup.
						Thread.Sleep(250);
					}
				}

				List<Status> filteredStatuses;
				if (contact != null)
				{
					filteredStatuses = ZENTATRO.HitCall.Data.Filter.ForIncomingCalls(Statuses.ToList());
				}
				else
				{
					contact = new Contact();
					var statuses = Statuses.ToList();
					contact = SetIncomingCallPhoneNumber(e.PhoneNumber, contact);
					filteredStatuses = ZENTATRO.HitCall.Data.Filter.ForIncomingCalls(statuses);
					if (App.IsGSMPhone())
					{
						if (!App.Phone.HasIncomingCalls)
						{
							// Over GSM, with no other incoming calls queued, the modem is asked
							// for its current call list, because no contact could be matched.
							App.Phone.Command("AT+CLCC", true);
						}
					}
				}

				bool hasPhoneNumber = (!string.IsNullOrEmpty(e.PhoneNumber));
				if (contact == null)
				{
					contact = new Contact();
				}
				// A contact found in the database may have no data fields. The caller's number is
				// written into it only when the event carries a number.
				if (!contact.ContactDataList.Any() && hasPhoneNumber)
				{
					contact = SetIncomingCallPhoneNumber(e.PhoneNumber, contact);
				}

				// Reuses the history row for this request id if the call carries one and the row
				// exists. DateAdded and PhoneNumber are overwritten either way.
				_incomingCallItem = object.Equals(e.RequestID, new PhoneIncomingCallEventArgs().RequestID) ? null : App.Database.LoadFirstByField<CallHistoryItem>("request_id", e.RequestID.ToString());
				if (_incomingCallItem == null)
				{
					_incomingCallItem = new CallHistoryItem();
					_incomingCallItem.RequestID = e.RequestID;
				}
				_incomingCallItem.DateAdded = DateTime.Now;
				_incomingCallItem.PhoneNumber = e.PhoneNumber;

				cacheControl.SaveCallHistoryItem(_incomingCallItem, false);

				_service.OpenAsPopUp(new IncomingCallViewModel(_service, _incomingCallItem, contact, filteredStatuses));

				CanOpenMessages = true;
				CanChangeCampaign = false;
				CanViewCallHistory = false;

				var popup = _service.GetWindow(ZENTATROWindow.IncomingCall);
				if (App.Phone.WaitingCalls.Count > 1)
				{
					// With N waiting calls the popup moves down by (Height + 5) * N, then 1 more
					// pixel. The "- 1" binds to the product, not to N. Example: Height 100, N = 3
					// gives 3 * 105 - 1 = 314.
					popup.Top += (popup.Height + 5) * App.Phone.WaitingCalls.Count - 1;
				}
			}));
		}
#endif

		private void phone_CallEnded(object sender, PhoneCallEndedEventArgs e)
		{
			StopRingtone();
			Log.Instance.WriteLog("CALL ENDED. CALL DURATION " + e.Duration + " SECONDS");
			Log.Instance.WriteLog("CALL STATUS " + e.EndStatus);

			if (ActiveCallItem == null && !e.WasIncomingCall)
			{
				Log.Instance.WriteLog("Call ended, but there's no ActiveCallItem - no actions done");
				return;
			}

			if (e.CallFailed)
			{
				Log.Instance.WriteLog("Call failed");
				EnableAutoCall = false;
			}

			if (activeTask == null || activeTask.Task.Contact.Id == 0)
			{
				CanViewCallLists = true;
				CanChangeCampaign = true;
			}

			if (ActiveTask == null || ActiveTask.Task.Id == 0)
			{
				CanChangeCampaign = true;
			}
			if (e.WasIncomingCall)
			{
				HandleIncomingCallModel(e);
			}
			else
			{
				HandleOutgoingCallModel(e);
			}

			if (App.IsGSMPhone())
			{
				// Model handling must run first: the recording metadata reads CallStartTime,
				// CallDuration and the other fields that the Handle*CallModel methods set just
				// above.
				HandleGSMRecording(e);
			}
			else
			{
				HandleVoIPRecording(e);
			}

			// Closure positions are reset only after both recording handlers have read them.
			// Moving this reset earlier would drop closure data from the upload metadata.
			closureStartPosition = DateTime.MinValue;
			closureEndPosition = DateTime.MinValue;

			// ActiveTask is dereferenced here without a null check. The blacklist branch assumes a
			// task is loaded whenever BlackCallContact is set.
			if (BlackCallContact != null && ActiveTask.Task.Contact.Id == BlackCallContact.ContactId)
			{
				HandleBlackList();
				return;
			}
			else
			{
				// Incoming calls never advance to another number. An outgoing task advances only
				// while GetNextPhone still returns one.
				var nextphone = e.WasIncomingCall ? null : ActiveTask.GetNextPhone();

				// Autocall redials only when the call was never connected (duration under 1
				// second). The actual dial happens later, when the phone becomes available,
				// through dialAgainWhenPhoneAvailable.
				if (e.Duration < 1 && EnableAutoCall && nextphone != null)
				{
					if (!App.Phone.IsIncomingCall)
					{
						if (_service.IsWindowOpen(ZENTATROWindow.NumberChange))
						{
							_service.CloseWindow(ZENTATROWindow.NumberChange);
						}

						Log.Instance.WriteLog("Autocall proceeding to next number");
						ActivePhonenumber = nextphone;

						RefreshUIBeforeCall();
						// Any other outcome clears this flag, so a pending redial is not carried
						// over into a call that was connected.
						dialAgainWhenPhoneAvailable = true;
					}
				}
				else
				{
					dialAgainWhenPhoneAvailable = false;

					Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
					{
						CanSave = true;
						CanChangePhoneNumber = true;

						Log.Instance.WriteLog("TASK FILE READY");
						App.API.TaskFilesReady(_taskPhoneCall.RequestItemId);

						if (currentStatus == null
							&& _taskPhoneCall.Answered)
						{
							SetNotifyMessage(string.Empty, _service.Lang("lng_callendedchooseresult"));
						}

						if (CurrentStatus == null
							&& nextphone == null
							&& !_taskPhoneCall.IsIncoming)
						{
							// NOT A SINGLE SUCCESSFUL CALL IN A TASK
							if (e.Duration < 1)
							{
								var status = Statuses.FirstOrDefault(s =>
									s.Action == Status.ActionType.CallLater
									&& s.CountAsAnswered == Status.Answered.No
									);

								CurrentStatus = status;
							}

							// CALL ENDED BY USER WITHIN 5 SECONDS OF ANSWER
							else if (e.Duration > 0 && e.Duration < 5 && _callEndedByUser)
							{
								var status = Statuses.FirstOrDefault(s =>
									s.CountAsAnswered == Status.Answered.Machine
									);

								CurrentStatus = status;
							}
						}
					}));
				}
			}

			HandleWaitingCallList();

			// Reset here so the next call starts without the user-hangup mark. HandleBlackList
			// resets it on its own early-return path.
			_callEndedByUser = false;
			StartIdleTimer();
		}

		private void HandleBlackList()
		{
			_callEndedByUser = false;
			var status = Statuses.FirstOrDefault(s =>
									s.Id == BlackCallContact.CallStatusId
									);
			CanSave = true;
			// Files are released for upload before the status lookup, so this happens even when
			// the blacklist status id is not found.
			App.API.TaskFilesReady(_taskPhoneCall.RequestItemId);
			if (status != null)
			{
				CurrentStatus = status;
				BlackCallContact = null;
				if (App.Phone.HasIncomingCalls)
				{
					// The task ends automatically only while other incoming calls are waiting.
					// Otherwise the user finishes it with the status that was set.
					EndTask();
				}
			}
			else
			{
				Log.Instance.WriteLog("Blacklist status not found: " + BlackCallContact.CallStatusId);
				BlackCallContact = null;
				StartIdleTimer();
			}
			HandleWaitingCallList();
		}

		private Status.Answered GetAnsweredStatus(PhoneCallEndedEventArgs e)
		{
			Status.Answered answered;

			// operator not available
			if (e.Duration < 1)
			{
				answered = Status.Answered.No;
			}
			// call ended by user ~5 seconds after establishing connection.
			else if (e.Duration <= 5 && _callEndedByUser)
			{
				_taskPhoneCall.AudioFile = e.Filename;
				_taskPhoneCall.AudioFileCreated = DateTime.Now;
				answered = Status.Answered.Machine;
			}
			else
			{
				_taskPhoneCall.AudioFile = e.Filename;
				_taskPhoneCall.AudioFileCreated = DateTime.Now;
				answered = Status.Answered.Yes;
			}
			return answered;
		}

		private void HandleVoIPRecording(PhoneCallEndedEventArgs e)
		{
			try
			{
				// GetAnsweredStatus also stores the audio file and its creation time on
				// _taskPhoneCall as a side effect. It is called before AudioFileCreated is read
				// for DateTime.
				var answered = GetAnsweredStatus(e);
				var metadataFields = new
				{
					ApiKey = App.API.Key,
					TaskId = activeTask != null ? activeTask.Task.Id : 0,
					DateTime = ZENTATRO.HitCall.Data.Utils.DateTimeToMySQL(_taskPhoneCall.AudioFileCreated),
					PhoneNumber = e.PhoneNumber,
					CallStartTime = _taskPhoneCall.CallStartTime,
					CallEndTime = _taskPhoneCall.CallEndTime,
					CallDuration = _taskPhoneCall.CallDuration,
					OnlineDuration = _taskPhoneCall.OnlineDuration,
					Answered = answered.ToString(),
					IsIncoming = _taskPhoneCall.IsIncoming ? 1 : 0
				};
				JObject metadata = JObject.FromObject(metadataFields);
				int closureDuration;

				// Closure positions are attached only when a closure was marked and CallDuration
				// parses as an integer. Otherwise the file uploads without them.
				if (!closureStartPosition.Equals(DateTime.MinValue) && Int32.TryParse(_taskPhoneCall.CallDuration, out closureDuration))
				{
					ZENTATRO.HitCall.Data.Utils.AddClosurePositionsToRequest(metadata, ZENTATRO.HitCall.Data.Utils.ConvertStringToDateTime(_taskPhoneCall.CallStartTime), closureStartPosition, closureEndPosition, closureDuration, e.Duration);
				}
				App.API.AddFileForTask(_taskPhoneCall.RequestItemId, e.Filename, metadata, false);
				Log.Instance.WriteLog("FILE READY " + e.Filename);
				Mediator.NotifyColleagues("Uusi äänitiedosto on luotu.", true);
			}
			catch (Exception ex)
			{
				Log.Instance.WriteLog("Ongelma voip puheluntietojen käsittelyssä");
				Log.Instance.logException(ex);
			}
		}

		private void HandleGSMRecording(PhoneCallEndedEventArgs e)
		{
			if (e.Filename != null)
			{
				Log.Instance.WriteLog("CALL HAS AUDIO FILE");

				// Called before the metadata object is built, so AudioFileCreated already holds
				// the value set during this call.
				var answered = GetAnsweredStatus(e);

				if (!closureStartPosition.Equals(DateTime.MinValue))
				{
					CreateClosureFile(_taskPhoneCall, answered, e);
				}
				var metadataFields = new
				{
					ApiKey = App.API.Key,
					TaskId = activeTask != null ? activeTask.Task.Id : 0,
					DateTime = ZENTATRO.HitCall.Data.Utils.DateTimeToMySQL(_taskPhoneCall.AudioFileCreated),
					PhoneNumber = e.PhoneNumber,
					CallStartTime = _taskPhoneCall.CallStartTime,
					CallEndTime = _taskPhoneCall.CallEndTime,
					CallDuration = _taskPhoneCall.CallDuration,
					OnlineDuration = _taskPhoneCall.OnlineDuration,
					Answered = answered.ToString(),
					IsIncoming = _taskPhoneCall.IsIncoming ? 1 : 0
				};
				JObject metadata = JObject.FromObject(metadataFields);
				int closureDuration;
				if (!closureStartPosition.Equals(DateTime.MinValue) && Int32.TryParse(_taskPhoneCall.CallDuration, out closureDuration))
				{
					ZENTATRO.HitCall.Data.Utils.AddClosurePositionsToRequest(metadata, Utils.ConvertStringToDateTime(_taskPhoneCall.CallStartTime), closureStartPosition, closureEndPosition, closureDuration, e.Duration);
				}

				App.API.AddFileForTask(_taskPhoneCall.RequestItemId, e.Filename, metadata, false);
				Log.Instance.WriteLog("FILE READY " + e.Filename);
				Mediator.NotifyColleagues("Uusi äänitiedosto on luotu.", true);
			}
		}

		private void HandleOutgoingCallModel(PhoneCallEndedEventArgs e)
		{
			Log.Instance.WriteLog("CALL WAS INITIATED BY HITCALL");
			// Every available entry matching the dialled number is marked, including duplicate
			// entries of the same number.
			foreach (var ph in ActiveTask.AvailablePhoneNumbers
				.Where(p => p.Phone != null)
				.Where(p => p.Phone.Equals(ActivePhoneNumberStr)).ToList())
			{
				ph.HasBeenDialled = true;
			}

			Log.Instance.WriteLog("MARK MODEL DATETIMES FOR CALL");

			var activity = ApplicationActivity.Instance.Worker.OutgoingCallEnd();
			ApplicationActivity.Instance.End(activity);
			App.API.SendApplicationActivity(activity);

			_taskPhoneCall.CallDuration = activity.Duration.ToString();
			_taskPhoneCall.CallStartTime = ZENTATRO.HitCall.Data.Utils.DateTimeToMySQL(activity.StartTime);
			_taskPhoneCall.CallEndTime = ZENTATRO.HitCall.Data.Utils.DateTimeToMySQL(activity.EndTime);
			_taskPhoneCall.OnlineDuration = e.Duration.ToString();
			// Any connected second counts as answered, independent of the Machine
			// classification.
			_taskPhoneCall.Answered = e.Duration > 0 ? true : false;
			if (Status.IsCallRequestOrOffer(CurrentStatus))
			{
				_taskPhoneCall.Status = currentStatus;
			}

			_taskPhoneCall.IsIncoming = false;
			_taskPhoneCall.PhoneNumber = e.PhoneNumber;

			Log.Instance.WriteLog("Model data is set");

			ActiveCallItem.Call = _taskPhoneCall;
			cacheControl.Update(ActiveCallItem);

			Log.Instance.WriteLog("CALL HANDLED");
		}

		private void HandleIncomingCallModel(PhoneCallEndedEventArgs e)
		{
			if (_incomingCallItem != null && _incomingCallItem.Answered)
			{
				CanViewCallLists = false;
			}
			CanViewCallHistory = true;
			CanChangeCampaign = true;

			// The permission flags above are updated even when no incoming item exists, so the UI
			// is unlocked after a stray end event.
			if (_incomingCallItem == null)
				return;

			Log.Instance.WriteLog("CALL WAS INITIATED BY CLIENT");
			var actitivy = ApplicationActivity.Instance.Worker.IncomingCallEnd();
			ApplicationActivity.Instance.End(actitivy);
			App.API.SendApplicationActivity(actitivy);

			ApplicationActivity.Instance.DeleteByState(ActivityStates.IncomingCall);

			_service.CloseWindow(ZENTATROWindow.IncomingCall);

			if (_incomingCallItem.Answered)
			{
				Log.Instance.WriteLog("INCOMING CALL WAS ANSWERED");
				CanViewCallHistory = false;
				CanChangeCampaign = activeTask == null || !_incomingCallData.HasTask(activeTask.Task.Contact.Id);
				_taskPhoneCall.CallDuration = actitivy.Duration.ToString();
				_taskPhoneCall.CallStartTime = ZENTATRO.HitCall.Data.Utils.DateTimeToMySQL(actitivy.StartTime);
				_taskPhoneCall.CallEndTime = ZENTATRO.HitCall.Data.Utils.DateTimeToMySQL(actitivy.EndTime);
				_taskPhoneCall.OnlineDuration = e.Duration.ToString();
				_taskPhoneCall.PhoneNumber = e.PhoneNumber;

				ActiveCallItem.Call = _taskPhoneCall;

				cacheControl.Update(ActiveCallItem);
			}
			else
			{
				Log.Instance.WriteLog("INCOMING CALL WAS NOT ANSWERED");
				Task tmpTask = null;

				var campaign = _incomingCallItem.Campaign != null
					? Campaigns.FirstOrDefault(x => x.Id == _incomingCallItem.Campaign.Id)
					: ActiveCampaign;
				// Falls back to the active campaign when the stored campaign id is no longer in
				// the list.
				if (campaign == null) campaign = ActiveCampaign;
				if (_incomingCallData.HasTask())
				{
					tmpTask = _incomingCallData.IncomingTask;
				}
				else
				{
					tmpTask = new Task
					{
						Id = 0,
						CampaignId = campaign.Id,
						Contact = _incomingCallItem.Contact,
						Notes = _incomingCallItem.Notes
					};
				}
				_incomingCallData.ResetData();
				// Call history stays locked while the active task has unsaved changes.
				CanViewCallHistory = ActiveTask == null || !ActiveTask.TaskHasUnsavedChanges;

				Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
				{
					_service.OpenAsPopUp(new NotifyUnansweredCallPopUpViewModel(_service, _service.Lang("lng_unanswered_call"), e.PhoneNumber, _incomingCallItem.Contact, tmpTask, campaign));
					cacheControl.Update(_incomingCallItem);
					CallHistory.AddMissedIncomeCall();
				}));
			}

			_incomingCallItem = null;

			Log.Instance.WriteLog("CALL HANDLED");
		}

		private void HandleWaitingCallList()
		{
			if (App.Phone.HasIncomingCalls)
			{
				// Only the first waiting call is promoted. It is re-raised as a new incoming call
				// without a RequestID, and its missed-call popup and reserved task are removed
				// first.
				var phoneNumber = App.Phone.WaitingCalls.First().Value;
				Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
				{
					//Remove the call from list of unanswered notifications
					AllTasks.TaskReserve.RemoveTaskByPhoneNumber(phoneNumber);
					_service.CloseUnansweredCallPopUp(phoneNumber);
				}));
				IncomingCall(null, new PhoneIncomingCallEventArgs { PhoneNumber = phoneNumber });
			}
		}

		public bool RequestPinStatus { get; set; }

		public bool ModemLost
		{
			get
			{
				return _modemLost;
			}
			set
			{
				// Setting the property to true arms a single PIN status query. phone_DataReceived
				// sends it on the next data received while the modem is lost, then clears it.
				if (_modemLost == value)
				{
					return;
				}

				if (value)
				{
					RequestPinStatus = true;
				}

				_modemLost = value;
				OnPropertyChanged("CanCall");
			}
		}

		private void Phone_PinChanged(object sender, SerialPinChangedEventArgs e)
		{
			// Serial pin changes can arrive in bursts. Only the first one opens the modem-lost
			// dialog.
			if (ModemLost) // already lost, ignore event
			{
				return;
			}

			ModemLost = true;
			Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
			{
				App.Log.WriteLog("MODEM DISCONNECTED!");
				_service.OpenAsDialog(ZENTATROWindow.ModemLost);
			}));
		}

		private void Phone_WaitingCallPending(object sender)
		{
			var wstatus = Statuses.FirstOrDefault(x => x.Action.Equals(Status.ActionType.CallLater));
			if (wstatus != null)
			{
				ChangeCurrentStatus(wstatus);
			}

		}

		private void phone_DataReceived(object sender, PhoneEventArgs e)
		{
			var phone = (GSMPhone)App.Phone;
			// modem connection was reconnected
			if (e.Data.Contains("READY"))
			{
				App.Log.WriteLog("MODEM RECONNECTED");
				phone.SetCommandsAfterPinReady();
				ModemLost = false;
				CallCommand = "lng_call";
			}

			// modem connection was lost
			else if (ModemLost)
			{
				if (RequestPinStatus)
				{
					RequestPinStatus = false;
					phone.Command("AT+CPIN?", false);
				}

				CallCommand = "lng_wait";
			}

			// pin code request
			if (e.Data.Contains("SIM PIN"))
			{
				App.Log.WriteLog("PIN CODE MISSING");
				phone.StopCallListUpdates();
				// The text after the first comma is read as the remaining-attempts count. "1" gets
				// the singular message.
				var arr = e.Data.Split(',');
				string message = "";
				string pinCode = null;
				if (arr.Length > 1)
				{
					var attemptString = arr[1].ToString();
					if (attemptString == "1")
					{
						message = _service.Lang("lng_oneattemptremaining");
					}
					else
					{
						message = attemptString + " " + _service.Lang("lng_attemptsremaining");
					}

				}
				Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
				{
					var res = _service.OpenAsDialog(ZENTATROWindow.PinQuery, message);
					if (res == null)
						return;
					pinCode = res.ToString();
					// An empty PIN is not sent, but the status query and call-list refresh still
					// run.
					if (!pinCode.Equals(string.Empty))
					{
						phone.Command("AT+CPIN=\"" + pinCode + "\"", false);
					}
					// This sleep runs on the UI thread and gives the modem time to process the PIN
					// before its status is queried.
					Thread.Sleep(2000);
					phone.Command("AT^CPIN?", false);
					phone.UpdateCallList();
				}));
			}

			if (e.Data.Contains("SIM failure"))
			{
				Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
				{
					App.Log.WriteLog("SIM FAILURE!");
					_service.OpenAsDialog(ZENTATROWindow.SimCardFailure);
				}));
			}
		}

		private void phone_Exception(object sender, PhoneATExceptionArgs e)
		{
			App.Log.WriteLog(e.exception.ToString());
			Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
			{
				_service.OpenAsDialog(ZENTATROWindow.ModemLost);
			}));
		}

		private void ChangeCurrentStatus(Status status)
		{
			// A status the user chose as a call request or offer is never replaced by the
			// waiting-call default.
			if (CurrentStatus == null || Status.IsNotCallRequestOrOffer(CurrentStatus))
				CurrentStatus = status;
		}

		private void GetCampaigns()
		{
			Log.Instance.WriteLog("LOAD CAMPAIGNS");
			Campaigns.Clear();
			Campaigns = (CampaignList)cacheControl.LoadList(campaigns, App.API.Key);

			Dictionary<int, DateTime> current = new Dictionary<int, DateTime>();
			foreach (Campaign campaign in Campaigns)
			{
				DateTime time;
				// Campaigns whose Modified value does not parse are left out of the sync map. If
				// none parse, the full campaign list is fetched again.
				if (DateTime.TryParse(campaign.Modified, out time))
				{
					current.Add(campaign.Id, time);
				}
			}
			if (!offlineMode)
			{
				if (current.Count <= 0)
				{
					GetCampaignsFromApi();
				}
				else
				{
					GetCampaignListFromApi(current);
				}
			}
		}

		private void GetCampaignsFromApi()
		{
			App.API.GetCampaigns(new API.GetCampaignsCallback((CampaignList _campaigns) =>
			{
				if (_campaigns != null && _campaigns.Count > 0)
				{
					Campaigns.Clear();

					foreach (Campaign campaign in _campaigns)
					{
						// A failure storing one campaign locally is ignored. The campaign is still
						// added to the in-memory list.
						try
						{
							SetCampaignExternalData(campaign);
							AddCampaignToLocalDB(campaign);
						}
						catch
						{
						}
						Campaigns.Add(campaign);
					}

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

		public void SetTasksUpdateToCurrentCampaign(string time = null)
		{
			ActiveCampaign.TasksUpdated = string.IsNullOrEmpty(time) ? Utils.DateTimeToMySQL(DateTime.Now) : time;
			// Remove then add stores the updated TasksUpdated value in the cache.
			cacheControl.Remove(ActiveCampaign);
			cacheControl.Add(ActiveCampaign);
		}

		private void RemoveDeletedCampaignsTasks(List<int> deletedCampaigns)
		{
			try
			{
				// Campaign ids are ints, so the joined string contains only numbers and commas. An
				// empty list would produce "in ()".
				string deletedCampaignsStr = string.Join(",", deletedCampaigns);
				string sql = string.Format("DELETE FROM tasks WHERE campaign_id in ({0}) AND api_key = ? ", deletedCampaignsStr);
				App.Database.Query(sql, App.API.Key);
			}
			catch (Exception ex)
			{
				Log.Instance.WriteLog("Failed to remove deleted campaigns cached tasks");
				Log.Instance.logException(ex);
			}
		}

		private void GetCampaignListFromApi(Dictionary<int, DateTime> current)
		{
			App.API.GetCampaignList(current, new API.GetCampaignListCallback((List<int> outdatedCampaignIds, List<int> deleted) =>
				 {
					 bool wereDeleted = deleted != null && deleted.Count > 0;
					 if (wereDeleted)
					 {
						 RemoveDeletedCampaigns(deleted);
						 RemoveDeletedCampaignsTasks(deleted);
					 }
					 if (outdatedCampaignIds != null && outdatedCampaignIds.Count > 0)
					 {
						 // the campaigns that were in cache but had a changed modified datetime
						 List<Campaign> oldCampaigns = Campaigns
							  .Where(x => outdatedCampaignIds.Contains(x.Id))
							  .ToList();
						 // The list stays empty until CampaignUpdate fills it on a background
						 // thread. ActiveCampaign is not reassigned on this path.
						 Campaigns.Clear();

						 Thread campaignUpdate = new Thread(() =>
						 {
							 CampaignUpdate(outdatedCampaignIds, oldCampaigns);
						 });
						 campaignUpdate.Name = "Campaigns update thread";
						 campaignUpdate.IsBackground = true;
						 campaignUpdate.Start();
					 }
					 else
					 {
						 if (wereDeleted)
						 {
							 Campaigns.Clear();
							 Campaigns = (CampaignList)cacheControl.LoadList(campaigns, App.API.Key);
						 }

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
					 }
				 }));
		}

		private void RemoveDeletedCampaigns(List<int> deleted)
		{
			foreach (int id in deleted)
			{
				Campaign tmp = new Campaign();
				tmp.Id = id;
				cacheControl.Remove(tmp);
			}
		}

		private void CampaignUpdate(List<int> outdatedCampaignIds, List<Campaign> oldCampaigns)
		{
			App.API.GetCampaignsByIds(outdatedCampaignIds, new API.GetCampaignsByIdsCallback((List<Campaign> campaigns, bool campaignsWasRemoved) =>
			{
				if (campaigns != null)
				{
					UpdateFetchedCampaigns(campaigns, oldCampaigns);
					if (campaignsWasRemoved)
					{
						Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
						{
							App.Log.WriteLog("Failed to fetch some of the campaigns in campaign update");
							_service.OpenAsDialog(ZENTATROWindow.CampaignUpdate);
						}));
					}
				}
				else
				{
					Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
					{
						App.Log.WriteLog("Failed to fetch campaigns in campaign update");
						_service.OpenAsDialog(ZENTATROWindow.CampaignUpdate);
					}));
				}
			}));
		}
	}
}
