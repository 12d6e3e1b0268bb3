/*
 * Keeps the call-history list behind a filtered WPF view and keeps cached history rows in step
 * with saved calls. BuildCallHistory replaces _calls with an empty collection, and SetCallHistory
 * then fills it from a CallHistory and installs Filter on the default view, so that order is
 * needed before anything reads _calls or CallsView. Queue events for "save_task/" mark or insert
 * rows on the UI thread, then queue UpdateRelativeItems. That method and UpdateHistoryInfo copy
 * contact, notes and outcome JSON onto up to MAX_ITEMS related rows through CacheControl. The
 * three filter codes and FilterString all narrow the same view through Filter.
 */
using Newtonsoft.Json.Linq;
using ZENTATRO.HitCall.Data;
using ZENTATRO.HitCall.Database;
using ZENTATRO.HitCall.Mvvm;
using ZENTATRO.HitCall.Net;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace ZENTATRO.HitCall.UI.ViewModels
{
    class CallHistoryViewModel : ViewModelBase
    {
        /// <summary>
        /// Built in the constructor from the app database and the API key at that moment; every
        /// cache read and write in this class goes through it.
        /// </summary>
        private CacheControl cacheControl;
        /// <summary>
        /// Cap on how many related rows GetHistoryList returns for UpdateRelativeItems and
        /// UpdateHistoryInfo.
        /// </summary>
        private const int MAX_ITEMS = 10;
        private ICollectionView _callsView;
        private List<Campaign> _campaigns;
        private string _filterString;
        /// <summary>
        /// Each filter code is "0" for no filtering, "1" or "2" for the two opposite tests in
        /// Filter; any other string filters nothing.
        /// </summary>
        private string _answeredFilter = "0";
        private RelayCommand _setAnsweredFilter;
        private string _completedFilter = "0";
        private RelayCommand _setCompletedFilter;
        private string _inOutFilter = "0";
        private RelayCommand _setInOutFilter;
        private CallHistoryItemViewModel _selectedCallHistoryItem;
        private CallHistory _callHistory;
        private ObservableCollection<CallHistoryItemViewModel> _calls;
        private SQLiteDatabase database;
        /// <summary>
        /// Converted to Pascal case and looked up with IgnoreCase in CheckNumberFields; a name the
        /// contact type lacks is skipped.
        /// </summary>
        private string[] _phoneFieldNames = new string[] { "marketing_manager_phone"
                                                         , "phone", "phone2"
                                                         , "gsm", "gsm2"
                                                         , "contact_1_phone", "contact_2_phone", "contact_3_phone", "contact_4_phone" };

        public ICollectionView CallsView
        {
            get { return _callsView; }
            // The setter calls Refresh on the new value at once, so it must not be given null.
            set 
            {
                _callsView = value;
                _callsView.Refresh();
                OnPropertyChanged("CallsView");
            }
        }

        /// <summary>
        /// Tests answered, in/out and completed codes in that order and returns false at the first
        /// failing one, then applies the text search. Answered "1" keeps unanswered rows and "2"
        /// answered ones; in/out "1" keeps incoming and "2" outgoing; completed "1" keeps
        /// unfinished and "2" finished. Objects that are not CallHistoryItemViewModel are hidden.
        /// </summary>
        public bool Filter(object obj)
        {
            var item = obj as CallHistoryItemViewModel;
            if (item != null)
            {
                bool res = true;
                if (!_answeredFilter.Equals("0"))
                {
                    if (_answeredFilter.Equals("1"))
                    {
                        res = !item.Item.Answered;
                    }
                    if (_answeredFilter.Equals("2"))
                    {
                        res = item.Item.Answered;
                    }
                }

                if (!res)
                {
                    return res;
                }

                if (!_inOutFilter.Equals("0"))
                {
                    if (_inOutFilter.Equals("1"))
                    {
                        res = item.Item.Incoming;
                    }
                    if (_inOutFilter.Equals("2"))
                    {
                        res = !item.Item.Incoming;
                    }
                }

                if (!res)
                {
                    return res;
                }

                if (!_completedFilter.Equals("0"))
                {
                    if (_completedFilter.Equals("1"))
                    {
                        res = !item.Item.Completed;
                    }

                    if (_completedFilter.Equals("2"))
                    {
                        res = item.Item.Completed;
                    }
                }

                if (!res)
                {
                    return res;
                }

                // Text search is a lowercase substring match across contact, phone number, start
                // time, campaign and call status name. Example: "ann" matches a contact whose
                // ToString gives "Anna Berg". The phone number is searched without lowercasing.
                if (!string.IsNullOrEmpty(_filterString))
                {
                    string q = _filterString.ToLower();
                    if (item.Item.Contact.ToString().ToLower().Contains(q))
                    {
                        res = true;
                    }
                    else if (item.Item.Phonenumber.Contains(q))
                    {
                        res = true;
                    }
                    else if (item.Item.DatetimeStart.ToString().ToLower().Contains(q))
                    {
                        res = true;
                    }
                    else if (item.Item.Campaign != null && item.Item.Campaign.ToString().ToLower().Contains(q))
                    {
                        res = true;
                    }
                    else if (item.Item.Call != null && item.Item.Call.Status != null && item.Item.Call.Status.Name.ToLower().Contains(q))
                    {
                        res = true;
                    }
                    else
                    {
                        res = false;
                    }
                }
                else
                {
                    // An empty or null search string lets every row that passed the three code
                    // filters through.
                    res = true;
                }
                return res;
            }
            return false;
        }

        public List<Campaign> Campaigns
        {
            get { return _campaigns; }
            // Also pushes the list into _callHistory when one exists; in the constructor it is
            // still null, so only the field is set there.
            set 
            {
                _campaigns = value;
                if (_callHistory != null)
                {
                    _callHistory.Campaigns = value;
                }
            }
        }

        public string FilterString 
        { 
            get { return _filterString; }
            set 
            {
                _filterString = value; 
                OnPropertyChanged("FilterString");
                FilterCalls();
            }
        }

        /// <summary>
        /// Does nothing until SetCallHistory has created the view.
        /// </summary>
        private void FilterCalls()
        {
            if (CallsView != null)
            {
                CallsView.Refresh();
            }
        }

        public ICommand SetAnsweredFilter
        {
            get
            {
                if (_setAnsweredFilter == null)
                {
                    // Created once on first access; the command parameter must be a string code,
                    // as it is cast directly.
                    _setAnsweredFilter = new RelayCommand((param) =>
                    {
                        AnsweredFilter = (string)param;
                    });
                }
                return _setAnsweredFilter;
            }
        }

        public string AnsweredFilter
        {
            get { return _answeredFilter; }
            // Every code setter raises its change notification and then refreshes the view, so a
            // binding sees the new code before rows are re-filtered.
            set 
            { 
                _answeredFilter = value;
                OnPropertyChanged("AnsweredFilter");
                FilterCalls(); 
            }
        }

        public ICommand SetCompletedFilter
        {
            get
            {
                if (_setCompletedFilter == null)
                {
                    _setCompletedFilter = new RelayCommand((param) =>
                    {
                        CompletedFilter = (string)param;
                    });
                }
                return _setCompletedFilter;
            }
        }

        public string CompletedFilter
        {
            get { return _completedFilter; }
            set { 
                _completedFilter = value;
                OnPropertyChanged("CompletedFilter");
                FilterCalls(); 
            }
        }

        public ICommand SetInOutFilter
        {
            get
            {
                if (_setInOutFilter == null)
                {
                    _setInOutFilter = new RelayCommand((param) =>
                    {
                        InOutFilter = (string)param;
                    });
                }
                return _setInOutFilter;
            }
        }

        public string InOutFilter
        {
            get { return _inOutFilter; }
            set 
            { 
                _inOutFilter = value;
                OnPropertyChanged("InOutFilter");
                FilterCalls(); 
            }
        }

        public CallHistoryItemViewModel SelectedCallHistoryItem
        {
            get { return _selectedCallHistoryItem; }
            set
            {
                _selectedCallHistoryItem = value;
                OnPropertyChanged("SelectedCallHistoryItem");
            }
        }

        /// <summary>
        /// Reads parent.Campaigns, App.Database and App.API at construction, so those must be
        /// ready. Campaigns is set before _callHistory exists, and the history is then built with
        /// the same list.
        /// </summary>
        public CallHistoryViewModel(IDialogService service, PhoneWindowViewModel parent)
        {
            database = App.Database;

            Campaigns = parent.Campaigns.ToList();

            cacheControl = new CacheControl(App.Database, App.API.Key);
            _callHistory = new CallHistory(Campaigns);

            // When a row is made the active task elsewhere, the row with the same Id is selected
            // and the view refreshed; nothing happens before _calls exists.
            Mediator.Register("Käyttäjä asettanut puheluhistoriasta kesken jääneen taskin aktiiviseksi", new Action<CallHistoryItem>((CallHistoryItem item) =>
            {
                if (_calls != null && item != null)
                {
                    SelectedCallHistoryItem = _calls.FirstOrDefault(i => i.Item.Id == item.Id);
                    CallsView.Refresh();
                }
            }));
            // This subscription is undone in CleanUp.
            App.API.RequestQueue.RequestProcessed += RequestQueue_RequestProcessed;
        }
        protected override void OnDispose()
        {
            CleanUp();
        }
        public override void CleanUp()
        {
            // Detaches from the request queue so saved-call events stop reaching this instance.
            App.API.RequestQueue.RequestProcessed -= RequestQueue_RequestProcessed;
            IsAlive = false;
        }
        /// <summary>
        /// Runs on whichever thread the request queue raises the event on. Only "save_task/"
        /// results with a non-negative inserted id are handled. Work on _calls is sent
        /// synchronously to the UI dispatcher. The update of related items is then queued on the
        /// dispatcher, so it runs after this work and touches _calls only on the UI thread.
        /// </summary>
        private void RequestQueue_RequestProcessed(object sender, RequestQueueItemProcessedEventArgs e)
        {
            // Stays -1 for a null event or any other URL, which skips all the work below.
            int inserted_id = -1;
            if (e!= null && e.Url == "save_task/")
            {
               inserted_id = e.InsertedEntryId;
            }

            if (inserted_id > -1)
            {
                Log.Instance.WriteLog("Request queue item saved, inserted call id " + inserted_id.ToString());
                // Invoke at Render priority blocks the queue's thread until this delegate has run
                // on the UI thread.
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Render, new Action(delegate()
                {
                    Log.Instance.WriteLog("Update call history " + inserted_id.ToString());
                    CallHistoryItemViewModel savedItem = _calls.FirstOrDefault<CallHistoryItemViewModel>(
                                                (CallHistoryItemViewModel i) => i.Item != null && i.Item.Call != null && i.Item.Call.SavedCallId == e.InsertedEntryId);
                    CallHistoryItem updatedItem = null;
                    bool newItem = false;
                    // A saved call already in the list is only marked saved; otherwise it is added
                    // only if the database says it belongs to the current key's user.
                    if (savedItem != null)
                    {
                        savedItem.Item.Saved = true;
                        updatedItem = savedItem.Item;
                    }
                    else if (CallHistoryItem.CallBelongsToUser(inserted_id, App.Database, App.API.Key))
                    {
                        // Loaded from the cache by its saved_call_id and put at the top, newest
                        // first.
                        CallHistoryItem itemFromDb = (CallHistoryItem)cacheControl.LoadOne(this._callHistory, "saved_call_id", e.InsertedEntryId.ToString());
                        _calls.Insert(0, new CallHistoryItemViewModel(itemFromDb));
                        updatedItem = itemFromDb;
                        // Tells UpdateRelativeItems to read the redial state from the new row's
                        // outcome JSON rather than from its call request time.
                        newItem = true;
                    }

                    if (updatedItem != null)
                    {
                        // Background priority queues this behind the current Render-priority work
                        // on the dispatcher.
                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => UpdateRelativeItems(updatedItem, newItem)));
                    }

                    Log.Instance.WriteLog("Call history updated");
                }));
            }
        }


   
        /// <summary>
        /// Assigns source's contact, resource, booking, note, product and sale field values onto
        /// target and returns the same target instance. When source has a Call, target.Call must
        /// also be non-null.
        /// </summary>
        public static CallHistoryItem AddHistoryData(CallHistoryItem target, CallHistoryItem source)
        {
            if (source.Call != null)
            {
                target.Call.BookingId = source.Call.BookingId;
                target.Call.SaleId = source.Call.SaleId;
            }

            target.Contact = source.Contact;
            target.Resources = source.Resources;
            target.BookingExtraFields = source.BookingExtraFields;
            target.BookingTemplateFields = source.BookingTemplateFields;
            target.Notes = source.Notes;
            target.Products = source.Products;
            target.SaleFields = source.SaleFields;

            return target;
        }

        /// <summary>
        /// Takes the newest row the cache holds for this history and puts it at the top of the
        /// list; nothing changes when the cache returns null. _calls must already exist.
        /// </summary>
        public void AddMissedIncomeCall()
        {
            CallHistoryItem itemFromDb = (CallHistoryItem)cacheControl.LoadNewest(this._callHistory);
            if (itemFromDb != null)
            {
                _calls.Insert(0, new CallHistoryItemViewModel(itemFromDb));
                Log.Instance.WriteLog("Call history updated");
            }
        }

        /// <summary>
        /// Without an API key nothing is set. A row whose CallStartTime is empty is always added;
        /// otherwise it is added only if it started before started. Example: started at 12:00, a
        /// call at 12:05 is left out and one at 11:50 is kept. Rows are appended to the existing
        /// _calls, which BuildCallHistory must have created.
        /// </summary>
        public void SetCallHistory(CallHistory history, DateTime started)
        {
            if (App.API.Key != null)
            {
                _callHistory = history;
                _callHistory.Campaigns = this.Campaigns;
                bool res = true;
                foreach (CallHistoryItem item in _callHistory)
                {
                    res = true;
                    if (!string.IsNullOrEmpty(item.Call.CallStartTime))
                    {
                        res = Utils.ConvertStringToDateTime(item.Call.CallStartTime) < started;
                    }
                    if (res)
                    {
                        CallHistoryItemViewModel itemVM = new CallHistoryItemViewModel(item);
                        _calls.Add(itemVM);
                    }
                }

                // Setting CallsView refreshes the view once, and Filter then applies the current
                // codes and search text.
                CallsView = CollectionViewSource.GetDefaultView(this._calls);
                CallsView.Filter = Filter;
            }
        }

        /// <summary>
        /// With an API key this empties the old rows and history, creates a new empty _calls and
        /// loads a fresh list from the cache. Without a key it returns an empty history holding
        /// Campaigns and leaves _calls as it was.
        /// </summary>
        public CallHistory BuildCallHistory()
        {
            CallHistoryItemViewModel tmp_selected = SelectedCallHistoryItem;

            CallHistory history = new CallHistory(Campaigns);

            if (App.API.Key != null)
            {
                if (_calls != null)
                {
                    _calls.Clear();
                }
                _calls = new ObservableCollection<CallHistoryItemViewModel>();

                if (_callHistory != null)
                {
                    _callHistory.Clear();
                }

                history = (CallHistory)cacheControl.LoadList(history, App.API.Key, Campaigns);
            }

            if (tmp_selected != null)
            {
                // The earlier selection is matched by Item.Id; FirstOrDefault gives null when no
                // row has that Id.
                SelectedCallHistoryItem = _calls.FirstOrDefault(i => i.Item.Id == tmp_selected.Item.Id);
            }

            return history;
        }

        /// <summary>
        /// The phone number is stripped of its area code first, because CheckNumberFields compares
        /// against stored numbers stripped the same way. A found row is then filled with its stored
        /// values from the database.
        /// </summary>
        public CallHistoryItem GetHistoryItem(int contactId, string phoneNumber)
        {
            if (!string.IsNullOrEmpty(phoneNumber))
            {
                phoneNumber = Utils.RemoveAreaCode(phoneNumber);
            }

            CallHistoryItem item = FindCallHistoryItem(contactId, phoneNumber);
            if (item != null)
            {
                item.loadStoredValues(App.Database, App.API.Key);
            }
            return item;
        }
        /// <summary>
        /// Sets item.Campaign from Campaigns by CampaignId as a side effect. Returns null if the
        /// item is null, no campaign has that id, or the item has no Call. With removeTaskId true,
        /// Task.Id keeps its default.
        /// </summary>
        public Task GetTaskFromHistoryItem(CallHistoryItem item, bool removeTaskId = true)
        {
            Task task = null;

            if (item != null)
            {
                item.Campaign = Campaigns.FirstOrDefault(x => x.Id == item.CampaignId);
            }

            if (item != null && item.Campaign != null && item.Call != null)
            {
                task = new Task();
                if (!removeTaskId)
                {
                    task.Id = item.TaskId;
                }
                task.CampaignId = item.Campaign.Id;
                task.Contact = item.Contact;
                task.Notes = item.Notes;
                task.oldSaleId = item.Call.SaleId;
                task.oldBookingId = item.Call.BookingId;
                task.MoveListContactId = item.MoveListContactId;
            }
            return task;
        }

        private CallHistoryItem FindCallHistoryItem(int contactId, string phoneNumber)
        {
            // Sorted by Id descending, so both searches below return the newest matching row.
            List<CallHistoryItem> tmp = _calls.Select(x => x.Item).OrderByDescending(x => x.Id).ToList();

            CallHistoryItem histItem = null;
      
            try
            {
                // First choice: a row for the same contact id that was answered and has an
                // outcome. A row with a null Contact throws here; the exception is logged and the
                // phone search still runs.
                histItem = tmp.FirstOrDefault(x => x.Contact.Id == contactId 
                                                  && x.Answered
                                                  && !string.IsNullOrEmpty(x.OutcomeStr));
            }
            catch (Exception ex)
            {
                Log.Instance.WriteLog("Exception while finding incoming call data from history");
                Log.Instance.logException(ex);
            }

            // Falls back to the phone number only when no row matched by contact and a number was
            // given; rows without a contact are skipped.
            if (histItem == null && !string.IsNullOrEmpty(phoneNumber))
            {
                foreach (CallHistoryItem item in tmp)
                {
                    if (item.Contact != null)
                    {
                        if (CheckNumberFields(item.Contact, phoneNumber))
                        {
                            return item;
                        }
                    }
                }
            }

            return histItem;
        }
        
        /// <summary>
        /// Property names are looked up by their Pascal case on the contact's runtime type, and names
        /// that are missing are skipped. The stored value has its area code removed before an exact
        /// comparison, so phonenumber must already be stripped the same way.
        /// </summary>
        private bool CheckNumberFields(Contact contact, string phonenumber)
        {
            // Returns true at the first field whose stripped value equals phonenumber exactly.
            foreach (string fieldName in _phoneFieldNames)
            {
                PropertyInfo pi = contact.GetType().GetProperty(Utils.ToPascalCase(fieldName), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (pi != null)
                {
                    object value = pi.GetValue(contact, null);

                    if (value != null && !string.IsNullOrEmpty(value.ToString()))
                    {
                        string storedNumber = Utils.RemoveAreaCode(value.ToString());
                        if (phonenumber.Equals(storedNumber))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns up to amount items for the contact and campaign, in the current _calls order.
        /// Neighbouring entries with the same SavedCallId count once. prevId follows every item
        /// that has a campaign, whether it matched or not. Because prevId starts at -1, the first
        /// matching item is always taken. Example: with amount 10 the result stops after the
        /// tenth distinct match.
        /// </summary>
        private List<CallHistoryItemViewModel> GetHistoryList(int contactId, int campaignId, int amount)
        {
            List<CallHistoryItemViewModel> historyList = new List<CallHistoryItemViewModel>();
            int prevId = -1;

            ObservableCollection<CallHistoryItemViewModel> calls = _calls;
            calls.OrderByDescending(x => x.Item.Id);
            // ii counts taken rows, so the loop ends after amount matches or at the end of the
            // list.
            for (int i = 0, ii = 0; i < calls.Count && ii < amount; i++)
            {
                // Rows without a campaign are skipped and leave prevId unchanged. Example: saved
                // ids 7 (match), 9 (other contact), 7 (match) yields both 7 rows, because prevId
                // became 9 in between.
                if (calls[i] != null && calls[i].Item != null && calls[i].Item.Campaign != null)
                {
                    if (calls[i].Item.Contact.Id == contactId &&
                    calls[i].Item.Campaign.Id == campaignId &&
                    calls[i].Item.Call.SavedCallId != prevId)
                    {
                        historyList.Add(calls[i]);
                        ii++;
                    }
                    prevId = calls[i].Item.Call.SavedCallId;
                }
            }
            return historyList;
        }

        /// <summary>
        /// Clears Saved on every row for that contact and campaign; either id must be positive or
        /// nothing happens. If any row has a null Campaign the query throws before the loop, so no
        /// row changes and the exception is only logged.
        /// </summary>
        public void DisableRelativeItems(int contactId, int campaignId)
        {
            if (contactId > 0 && campaignId > 0)
            {
                try
                {
                    List<CallHistoryItemViewModel> historyList = (from x in _calls
                                                                  where x.Item.Contact.Id == contactId
                                                                    && x.Item.Campaign.Id == campaignId
                                                                  select x).ToList<CallHistoryItemViewModel>();
                    if (historyList != null && historyList.Count > 0)
                    {
                        foreach (CallHistoryItemViewModel callItem in historyList)
                        {
                            callItem.Item.Saved = false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Instance.logException(ex);
                }
            }
        }

        /// <summary>
        /// Pushes the updated row's contact, notes, task id and outcome JSON onto up to MAX_ITEMS
        /// earlier rows for the same contact and campaign. A null campaign gives 0 and skips
        /// everything.
        /// </summary>
        public void UpdateRelativeItems(CallHistoryItem updatedHistoryItem, bool newSourceItem = false)
        {
            int contactId = updatedHistoryItem.Contact.Id;
            int campaignId = updatedHistoryItem.Campaign != null ? updatedHistoryItem.Campaign.Id : 0;
            int updatedItemSavedCallId = updatedHistoryItem.Call.SavedCallId;

            if (contactId > 0 && campaignId > 0)
            {
                List<CallHistoryItemViewModel> historyList = GetHistoryList(contactId, campaignId, MAX_ITEMS);
                if (historyList != null && historyList.Count > 0)
                {
                    bool redial = false;
                    bool isFirstUpdate = true;

                    JObject sourceItemJson = cacheControl.GetOutcomeJson(updatedHistoryItem);

                    // A new row takes its redial state from "dial_after" in its outcome JSON; an
                    // existing row, or one with no JSON, takes it from its call request time.
                    if (newSourceItem && sourceItemJson != null)
                    {
                        redial = !string.IsNullOrEmpty(sourceItemJson["dial_after"].ToString());
                    }
                    else
                    {
                        redial = !string.IsNullOrEmpty(updatedHistoryItem.Call.CallRequestDateTime);
                    }

                    foreach (CallHistoryItemViewModel item in historyList)
                    {
                        // True for rows from a different saved call; rows sharing the updated
                        // row's SavedCallId are neither rewritten nor marked saved.
                        bool saved = !(item.Item.Call.SavedCallId == updatedItemSavedCallId);

                        // The updated row itself is skipped by Id; a row with the same Id but
                        // another SavedCallId is not rewritten, though it is still marked saved
                        // below.
                        if (item.Item.Id != updatedHistoryItem.Id && saved)
                        {
                            item.Item.loadStoredValues(App.Database, App.API.Key);
                            item.Item.Contact = updatedHistoryItem.Contact;
                            item.Item.Notes = updatedHistoryItem.Notes;
                            item.Item.TaskId = updatedHistoryItem.TaskId;

                            JObject targetItemJson = cacheControl.GetOutcomeJson(item.Item);

                            if (targetItemJson != null && sourceItemJson != null)
                            {
                                // Sale and booking ids are copied only when the source has them,
                                // so a target's own ids are kept otherwise.
                                if (sourceItemJson["sale_id"] != null)
                                {
                                    targetItemJson["sale_id"] = sourceItemJson["sale_id"];
                                }
                                if (sourceItemJson["booking_id"] != null)
                                {
                                    targetItemJson["booking_id"] = sourceItemJson["booking_id"];
                                }
                                // Redial time and comment go only to rows that already had a call
                                // request, when the source is a redial.
                                if (redial && !string.IsNullOrEmpty(item.Item.Call.CallRequestDateTime))
                                {
                                    targetItemJson["dial_after"] = sourceItemJson["dial_after"];
                                    targetItemJson["comment"] = sourceItemJson["comment"];
                                }
                                targetItemJson["task_id"] = sourceItemJson["task_id"];
                                targetItemJson["fields"] = sourceItemJson["fields"];
                                targetItemJson["order_products"] = sourceItemJson["order_products"];

                                // The third argument is false for the first row written and true
                                // for each later one, as isFirstUpdate is cleared after each
                                // write.
                                cacheControl.UpdateRedial(item.Item, targetItemJson, !isFirstUpdate);

                            }
                            else
                            {
                                cacheControl.Update(item.Item, !isFirstUpdate);
                            }
                            isFirstUpdate = false;
                        }
                        if (saved)
                        {
                            item.Item.Saved = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Related rows are looked up only for a saved contact (Id above 0). Redial needs both a
        /// DialAfter other than DateTime.MinValue and a call request time on the model. The view is
        /// refreshed in every case, so SetCallHistory must have run before this.
        /// </summary>
        public void UpdateHistoryInfo(ActiveTaskViewModel activeTaskVm, Task updatedTask, TaskPhoneCall model)
        {
            List<CallHistoryItemViewModel> historyList = null;
            if (activeTaskVm.Task.Contact.Id > 0)
            {
                historyList = GetHistoryList(activeTaskVm.Task.Contact.Id, activeTaskVm.Task.CampaignId, MAX_ITEMS);
                
            }
            bool redial = !updatedTask.DialAfter.Equals(DateTime.MinValue) && !string.IsNullOrEmpty(model.CallRequestDateTime);

            if (historyList != null && historyList.Count > 0)
            {
                UpdateHistoryList(historyList, updatedTask, model, activeTaskVm, updatedTask.Notes, redial);
            }
            _callsView.Refresh();
        }

        private void UpdateHistoryList(List<CallHistoryItemViewModel> historyList, Task updatedTask, TaskPhoneCall model, 
                                       ActiveTaskViewModel activeTaskVm, List<Note> notes, bool redial)
        {
            // The model's call request values are read once and applied to each matching row.
            string callRequestDatetime = model.CallRequestDateTime;
            string callComment = model.Comment;
            bool isPersonalCallRequest = model.IsPersonalCallRequest;

            if (historyList != null && historyList.Count > 0)
            {
                // Every listed row is reloaded and rewritten, including rows sharing a saved call
                // id, and Saved is left unchanged here, unlike UpdateRelativeItems.
                bool isFirstUpdate = true;
                foreach (CallHistoryItemViewModel item in historyList)
                {
                    item.Item.loadStoredValues(App.Database, App.API.Key);
                    item.Item.Contact = updatedTask.Contact;
                    item.Item.Notes = notes;

                    // Only rows that already had a call request get the new request time, personal
                    // flag and comment when the task is a redial.
                    if (redial && !string.IsNullOrEmpty(item.Item.Call.CallRequestDateTime))
                    {
                        item.Item.Call.CallRequestDateTime = callRequestDatetime;
                        item.Item.Call.IsPersonalCallRequest = isPersonalCallRequest;
                        item.Item.Call.Comment = callComment;

                        JObject json = activeTaskVm.GetJObjectForCallHistoryUpdate(item.Item.Call);
                        JObject itemJson = cacheControl.GetOutcomeJson(item.Item);
                        if (itemJson != null)
                        {
                            // The five keys come from the active task's JSON built for this row's
                            // call, replacing the row's stored outcome values.
                            itemJson["dial_after"] = json["dial_after"];
                            itemJson["comment"] = json["comment"];
                            itemJson["task_id"] = json["task_id"];
                            itemJson["fields"] = json["fields"];
                            itemJson["order_products"] = json["order_products"];

                            cacheControl.UpdateRedial(item.Item, itemJson, !isFirstUpdate);
                        }
                        else
                        {
                            item.Item.TaskId = updatedTask.Id;
                            cacheControl.Update(item.Item, !isFirstUpdate);
                        }
                    }
                    else
                    {
                        item.Item.TaskId = updatedTask.Id;
                        cacheControl.Update(item.Item, !isFirstUpdate);
                    }
                    isFirstUpdate = false;
                }
            }
        }
    }
}
