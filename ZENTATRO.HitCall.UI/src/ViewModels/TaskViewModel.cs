/*
 * Holds the state of one call task for a WPF view: the task, its campaign and the dialog service,
 * plus observable collections of dynamic form fields, phone numbers, notes and external history
 * rows for views to bind to. The constructors call Initialize, which creates the collections, the
 * four confirmation builders, the phone list and the note list. InitFields rebuilds the form
 * fields from the campaign's field definitions, seeds the confirmation templates and parses the
 * contact's external-info JSON into history rows and notes. GetTask refreshes the task through
 * App.API, while SaveTask, CacheTask, UpdateTask and GetJObjectForCallHistoryUpdate read the form
 * back out through the private JSON builders to send or cache it. Commands and fetch results reach
 * other view models only as Mediator messages, and the activity that a successful GetTask starts
 * is ended by the save methods.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ZENTATRO.HitCall.Data;
using ZENTATRO.HitCall.Mvvm;
using ZENTATRO.HitCall.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZENTATRO.HitCall.UI.Classes;

namespace ZENTATRO.HitCall.UI.ViewModels
{
    /// <summary>
    /// Inherits OnPropertyChanged, Mediator, IsAlive and the CleanUp/OnDispose hooks from
    /// ViewModelBase; every public setter here that matters to bindings raises OnPropertyChanged
    /// with the literal property name, so renaming a property means updating that string too.
    /// </summary>
    public class TaskViewModel : ViewModelBase
    {
        /// <summary>
        /// One builder per ConfirmationType, all created in Initialize. SetConfirmationData seeds
        /// them with the message text already held by the checkbox-text fields, and
        /// HandleConfirmation later asks the matching builder to regenerate that text from the
        /// current form values.
        /// </summary>
        private ConfirmationBuilder OrderConfirmationEmail;
        private ConfirmationBuilder OrderConfirmationSms;
        private ConfirmationBuilder BookingConfirmationEmail;
        private ConfirmationBuilder BookingConfirmationSms;

        protected Field[] _combinedFields;
        /// <summary>
        /// Backing flag for Reserved. GetTask reads it after a successful fetch and skips the
        /// completion broadcast while it is true.
        /// </summary>
        private bool _reserved;

        /// <summary>
        /// Margin units for HistoryInfoRow layout in CheckRow. BaseLeft is multiplied by the
        /// nesting depth for indentation, so a row at depth 2 gets a left value of 36. BaseVertical
        /// is the normal gap between rows, and ItemGroup is the wider gap placed before the first
        /// row and after the last row of each array item.
        /// </summary>
        private enum RowMargins
        {
            BaseLeft = 18,
            BaseVertical = 1,
            ItemGroup = 3
        };

        #region Fields

        /// <summary>
        ///     ScreenManager
        /// </summary>
        protected IDialogService _service;

        /// <summary>
        ///     Current task
        /// </summary>
        protected Task _task;

        /// <summary>
        ///     Current campaign
        /// </summary>
        protected Campaign _cmpg;

        /// <summary>
        /// Set in Initialize from the worker's BookingEnabled flag, independent of whether the
        /// campaign has bookings active.
        /// </summary>
        private bool _showBookingHistory;

        /// <summary>
        /// Text typed for a new note. SaveNote sends and stores it and then clears it through
        /// NewNote; AddSmsNote only passes it to the SmsNote constructor before overwriting the
        /// note's comment.
        /// </summary>
        private string _newNote;

        #endregion

        #region constructors

        /// <summary>
        /// Empties every field and note collection and the product orders instead of nulling them,
        /// so views still bound to the same instances just see empty lists. The null checks let
        /// this run even if a setter was given null. OnDispose calls it.
        /// </summary>
        public override void CleanUp()
        {
            if (AllProductOrders != null) AllProductOrders.CleanUp();

            if (ContactFields != null) ContactFields.Clear();
            if (ContactNotes != null) ContactNotes.Clear();
            if (SaleFields != null) SaleFields.Clear();
            if (BookingExtraFields != null) BookingExtraFields.Clear();
            if (BookingTemplateFields != null) BookingTemplateFields.Clear();
            if (AvailablePhoneNumbers != null) AvailablePhoneNumbers.Clear();

            // IsAlive comes from the base class; it is set here only after all collections are
            // cleared.
            IsAlive = false;
        }

        /// <summary>
        ///     Constructor
        /// </summary>
        public TaskViewModel(IDialogService service, Campaign campaign, bool ignoreHideNotes = false)
        {
            // Builds a new, unsaved task for the given campaign. The campaign must not be null
            // here, because its Id is read two lines below.
            _service = service;
            Task = new Task();
            _cmpg = campaign;
            Task.CampaignId = _cmpg.Id;
            // Id 0 marks the task as local only: GetTask then hands back this same object without
            // any server request, and CanAddComment stays false until the contact has a non-zero
            // Id.
            Task.Id = 0;
            Initialize(ignoreHideNotes);
        }

        /// <summary>
        /// Wraps an existing task. A null task throws before any state is assigned, so a half-built
        /// view model never exists.
        /// </summary>
        public TaskViewModel(IDialogService service, Task task, Campaign campaign, bool ignoreHideNotes = false)
        {
            _service = service;
            if (task == null)
            {
                throw new Exception("NULL TASK!");
            }
            Task = task;
            _cmpg = campaign;
            Initialize(ignoreHideNotes);
        }

        /// <summary>
        /// Replaces Sales and ProductList with fresh collections, then fills them from two keys of
        /// the given object. "sale_values" holds objects with "key" and "value", and
        /// "sale_products" holds objects deserialized as Product; all other keys are ignored. For
        /// example, [{"key":"a","value":"1"},{"key":"a","value":"2"}] leaves Sales["a"] as "1" and
        /// logs the second entry.
        /// </summary>
        public void ParseSalesData(JObject sales)
        {
            Sales = new Dictionary<string, string>();
            ProductList = new List<Product>();

            // Converts the argument to a JObject; when that yields null, both collections are left
            // empty rather than null.
            JObject salesData = sales.Value<JObject>();
            if (salesData != null)
            {
                foreach (KeyValuePair<string, JToken> entry in salesData)
                {
                    if (entry.Key.Equals("sale_values"))
                    {
                        // Each element is cast to JObject by the foreach, so a non-object element
                        // in the array throws InvalidCastException out of this method.
                        foreach (JObject saleValue in entry.Value)
                        {
                            if (saleValue["key"] != null)
                            {
                                // The first occurrence of a key wins; a missing "value" is stored
                                // as an empty string, and an entry without "key" is skipped
                                // silently.
                                if (!Sales.ContainsKey(saleValue["key"].ToString()))
                                {
                                    string key = saleValue["key"].ToString();
                                    string value = saleValue["value"] != null ? saleValue["value"].ToString() : string.Empty;
                                    Sales.Add(key, value);
                                }
                                else
                                {
                                    Log.Instance.WriteLog("Sale value with the same key already exists!");
                                }
                            }
                        }
                        // The key cannot also be "sale_products", so the product branch is skipped
                        // for this entry.
                        continue;
                    }

                    if (entry.Key.Equals("sale_products"))
                    {
                        foreach (JObject saleProduct in entry.Value)
                        {
                            // Each product is round-tripped through its JSON text into a new
                            // Product object and appended in array order.
                            ProductList.Add(JsonConvert.DeserializeObject<Product>(saleProduct.ToString()));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same as the previous constructor, but also parses sales data first. When sales is null,
        /// Sales and ProductList keep their default null values instead of becoming empty
        /// collections.
        /// </summary>
        public TaskViewModel(IDialogService service, Task task, Campaign campaign, JObject sales, bool ignoreHideNotes = false)
        {
            _service = service;
            if (task == null)
            {
                throw new Exception("NULL TASK!");
            }
            Task = task;
            if (sales != null)
            {
                ParseSalesData(sales);
            }
            _cmpg = campaign;
            Initialize(ignoreHideNotes);
        }
        #endregion

        #region properties

        /// <summary>
        /// Written by SetReserved, which the ReserveToNext command calls with true; read by GetTask
        /// to decide whether to broadcast.
        /// </summary>
        public bool Reserved
        {
            get { return _reserved; }
            set
            {
                _reserved = value;
                OnPropertyChanged("Reserved");
            }
        }

        /// <summary>
        /// The setter also raises CanAddComment, because that getter depends on the task's Contact
        /// and Notes. Replacing the task does not rebuild the fields, notes or phone list; GetTask
        /// rebuilds the phone list itself.
        /// </summary>
        public Task Task
        {
            get { return _task; }
            set
            {
                _task = value;

                OnPropertyChanged("Task");
                OnPropertyChanged("CanAddComment");
            }
        }

        public Campaign Campaign
        {
            get { return _cmpg; }
        }

        /// <summary>
        /// Any task status other than Call is labelled as an offer.
        /// </summary>
        public string Outcome
        {
            get { return _task.Status == Data.Task.TaskStatus.Call ? _service.Lang("lng_callrequest") : _service.Lang("lng_offer"); }
        }

        /// <summary>
        /// New notes are inserted at index 0 by SaveNote and AddSmsNote, so First() is the note
        /// shown as the latest event. Returns null when there are no notes or the campaign hides
        /// contact notes; Campaign must be set whenever notes exist.
        /// </summary>
        public String LastEvent
        {
            get
            {
                if (ContactNotes.Count > 0 && !Campaign.HideContactNotes)
                {
                    INote lastNote = ContactNotes.First();

                    return string.Format("[{0}] {1}", lastNote.NoteDate.ToLocalizedDateTimeString(), lastNote.FullComment);
                }

                return null;
            }
        }

        /// <summary>
        /// Same rule as LastEvent, but returns only the date; null means no visible note.
        /// </summary>
        public DateTime? LastEventDate
        {
            get
            {
                DateTime? lastEvent = new Nullable<DateTime>();
                if (ContactNotes.Count > 0 && !Campaign.HideContactNotes)
                {
                    lastEvent = ContactNotes.First().NoteDate;
                }

                return lastEvent;
            }
        }

        public bool ShowBookingHistory
        {
            get { return this._showBookingHistory; }
            set
            {
                this._showBookingHistory = value;
                this.OnPropertyChanged("ShowBookingHistory");
            }
        }

        /// <summary>
        /// The redial-view variants ignore Campaign.HideContactNotes and show the first note
        /// whenever one exists.
        /// </summary>
        public String LastEventForRedialView
        {
            get
            {
                if (ContactNotes.Count > 0)
                {
                    INote lastNote = ContactNotes.First();

                    return string.Format("[{0}] {1}", lastNote.NoteDate.ToLocalizedDateTimeString(), lastNote.FullComment);
                }

                return null;
            }
        }

        public DateTime? LastEventDateForRedialView
        {
            get
            {
                DateTime? lastEvent = new Nullable<DateTime>();
                if (ContactNotes.Count > 0)
                {
                    lastEvent = ContactNotes.First().NoteDate;
                }

                return lastEvent;
            }
        }

        /// <summary>
        /// With no notes this reports true, so an empty list is treated like a note with a known
        /// creator.
        /// </summary>
        public bool HasCreator
        {
            get
            {
                return ContactNotes.Count > 0 ? ContactNotes.First().HasCreator : true;
            }
        }
        /// <summary>
        /// Reads the backing field directly; it gives the same result as going through
        /// ContactNotes.
        /// </summary>
        public bool ShowNormal
        {
            get
            {
                return contactNotes.Count > 0 ? ContactNotes.First().ShowNormal : true;
            }
        }

        /// <summary>
        /// UserId 0 marks a public call request and any other value a personal one; GetTask logs
        /// the same split when a call request cannot be fetched.
        /// </summary>
        public string RedialType
        {
            get
            {
                if (this.Task.UserId == 0)
                {
                    return this._service.Lang("lng_public");
                }
                else
                {
                    return this._service.Lang("lng_personal");
                }
            }
        }

        public DateTime DialAfter
        {
            get { return _task.DialAfter; }
        }

        /// <summary>
        /// Redial time in HH:mm format.
        /// </summary>
        public string DialAfterTime
        {
            get { return _task.DialAfterTime; }
        }

        /// <summary>
        /// Used as the CanExecute condition of both call commands. GetTask calls
        /// CommandManager.InvalidateRequerySuggested after rebuilding the list so that bound
        /// buttons re-check it.
        /// </summary>
        public bool HasPhoneNumber
        {
            get { return AvailablePhoneNumbers != null && AvailablePhoneNumbers.Count > 0; }
        }

        /// <summary>
        /// These contact getters dereference _task.Contact without a null check, so they require a
        /// task with a contact.
        /// </summary>
        public string ContactImportantMessage
        {
            get { return _task.Contact.ImportantMessage; }
        }

        public bool ContactHasImportantMessage
        {
            get { return !string.IsNullOrEmpty(_task.Contact.ImportantMessage); }
        }

        /// <summary>
        /// The contact's InfoMessage is treated as a language key and translated through the dialog
        /// service; without a key the result is an empty string, not null.
        /// </summary>
        public string InfoMessage
        {
            get {
                if (!this.HasInfoMessage)
                {
                    return string.Empty;
                }

                return this._service.Lang(this._task.Contact.InfoMessage);
            }
        }

        public bool HasInfoMessage
        {
            get { return !string.IsNullOrEmpty(_task.Contact.InfoMessage); }
        }

        /// <summary>
        /// Raises a change notification only when the text really changes, so setting the same
        /// value twice causes no UI update.
        /// </summary>
        public string NewNote
        {
            get
            {
                return _newNote;
            }
            set
            {
                if (_newNote != value)
                {
                    _newNote = value;

                    OnPropertyChanged("NewNote");
                }
            }
        }

        /// <summary>
        /// Returns false whenever there is no task, no contact, an unsaved contact (Id 0) or no
        /// notes list, whatever the flag holds; otherwise it returns the flag, which starts as
        /// true. The setter raises a notification even when the value does not change.
        /// </summary>
        public bool CanAddComment
        {
            get
            {
                if (_task == null || _task.Contact == null || _task.Contact.Id == 0 || _task.Notes == null) { return false; }

                return _canaddcomment;
            }
            set
            {
                _canaddcomment = value;

                OnPropertyChanged("CanAddComment");
            }
        }

        #endregion

        #region Commands

        protected RelayCommand _requestCall;

        protected RelayCommand _requestCallFromRedial;

        protected RelayCommand _viewTaskInfo;

        protected RelayCommand _viewTaskInfoFromRedial;

        protected RelayCommand _addNewNote;

        protected RelayCommand _reserveToNext;

        /// <summary>
        /// Created on first read and then reused. Executing it only broadcasts a Mediator message
        /// carrying this view model, and it is enabled only while at least one phone number is
        /// available.
        /// </summary>
        public ICommand RequestCall
        {
            get
            {
                if (_requestCall == null)
                {
                    _requestCall = new RelayCommand(
                        param => RequestedCall(),
                        param => HasPhoneNumber);
                }
                return _requestCall;
            }
        }

        /// <summary>
        /// Identical to RequestCall except for the message text, which lets listeners tell a call
        /// started from the redial list apart from one started from the contact list.
        /// </summary>
        public ICommand RequestCallFromRedial
        {
            get
            {
                if (_requestCallFromRedial == null)
                {
                    _requestCallFromRedial = new RelayCommand(
                        param => RequestedCallFromRedial(),
                        param => HasPhoneNumber);
                }
                return _requestCallFromRedial;
            }
        }

        /// <summary>
        /// Has no CanExecute condition, so it is always enabled; ViewTask itself sends nothing when
        /// Task is null.
        /// </summary>
        public ICommand ViewTaskInfo
        {
            get
            {
                if (_viewTaskInfo == null)
                {
                    _viewTaskInfo = new RelayCommand(
                        param => ViewTask());
                }
                return _viewTaskInfo;
            }
        }

        public ICommand ViewTaskInfoFromRedial
        {
            get
            {
                if (_viewTaskInfoFromRedial == null)
                {
                    _viewTaskInfoFromRedial = new RelayCommand(
                        param => ViewTaskFromRedial());
                }
                return _viewTaskInfoFromRedial;
            }
        }

        /// <summary>
        /// Always enabled; SaveNote returns early on empty or whitespace-only text.
        /// </summary>
        public ICommand AddNewNote
        {
            get
            {
                if (_addNewNote == null)
                {
                    _addNewNote = new RelayCommand(
                        param => SaveNote());
                }
                return _addNewNote;
            }
        }

        /// <summary>
        /// Always reserves; nothing in this class sets Reserved back to false.
        /// </summary>
        public ICommand ReserveToNext
        {
            get
            {
                if (_reserveToNext == null)
                {
                    _reserveToNext = new RelayCommand(
                        (Action<Object>)delegate { SetReserved(true); });
                }
                return _reserveToNext;
            }
        }
        #endregion

        #region Variables

        /// <summary>
        /// Default true, so comments are allowed as soon as the task has a saved contact and a
        /// notes list.
        /// </summary>
        private bool _canaddcomment = true;

        protected bool _taskAlreadyFetched;
        /// <summary>
        /// Meaningful only for call-request tasks: for any other status the getter returns false
        /// even if the flag was set. The setter raises no notification.
        /// </summary>
        public bool TaskAlreadyFetched
        {
            get
            {
                if (_task.Status == Data.Task.TaskStatus.Call)
                {
                    return _taskAlreadyFetched;
                }

                return false;
            }
            set
            {
                _taskAlreadyFetched = value;
            }
        }

        protected bool _showContactInfoTab;

        /// <summary>
        /// The equality check skips redundant notifications. Initialize sets this to true, so the
        /// contact tab is the first one shown.
        /// </summary>
        public bool ShowContactInfoTab
        {
            get { return _showContactInfoTab; }
            set
            {
                if (_showContactInfoTab == value)
                    return;

                _showContactInfoTab = value;

                OnPropertyChanged("ShowContactInfoTab");
            }
        }

        protected bool _showSaleInfoTab;

        /// <summary>
        /// When the sale tab becomes visible, empty confirmation fields are filled with the
        /// contact's email before the notification goes out, so the tab already shows an address
        /// when it renders.
        /// </summary>
        public bool ShowSaleInfoTab
        {
            get { return _showSaleInfoTab; }
            set
            {
                if (_showSaleInfoTab == value)
                    return;

                _showSaleInfoTab = value;

                if (_showSaleInfoTab)
                {
                    updateOrderConfirmationEmail();
                }

                OnPropertyChanged("ShowSaleInfoTab");
            }
        }

        protected bool _showBookingTab;

        /// <summary>
        /// Turning this on calls AllBookings without a null check, so AllBookings must be assigned
        /// before the booking tab is shown.
        /// </summary>
        public bool ShowBookingTab
        {
            get { return _showBookingTab; }
            set
            {
                if (_showBookingTab == value)
                    return;

                _showBookingTab = value;

                if (_showBookingTab) // Update times and blackouts only when shown
                {
                    AllBookings.UpdateTimesAndBlackOuts();
                }

                OnPropertyChanged("ShowBookingTab");
            }
        }

        /// <summary>
        /// True only when application settings exist, the "auto_open_orderhistory" setting is
        /// checked against "1", and at least one external order history was parsed. No notification
        /// is raised when the history list changes.
        /// </summary>
        public bool ShowContactOrderHistory
        {
            get
            {
                return App.Settings != null && App.Settings.UsingSetting("auto_open_orderhistory", "1") && ExternalOrdedHistories != null && ExternalOrdedHistories.Count > 0;
            }
        }

        /// <summary>
        /// Receives every field whose Target is not Sale, Template or Booking. getContactJson,
        /// AssignContactFieldValue and updateOrderConfirmationEmail read it, matching each entry
        /// back to the campaign's ContactFields by name.
        /// </summary>
        protected ObservableCollection<DynamicFormViewModel> contactFields;

        public ObservableCollection<DynamicFormViewModel> ContactFields
        {
            get { return contactFields; }
            set
            {
                contactFields = value;

                OnPropertyChanged("ContactFields");
            }
        }

        /// <summary>
        /// Receives Sale-target fields and the order confirmation fields. All start disabled, and
        /// FieldsUpdate enables them only for order or offer statuses.
        /// </summary>
        protected ObservableCollection<DynamicFormViewModel> saleFields;

        public ObservableCollection<DynamicFormViewModel> SaleFields
        {
            get { return saleFields; }
            set
            {
                saleFields = value;

                OnPropertyChanged("SaleFields");
            }
        }

        /// <summary>
        /// Receives Booking-target fields and the booking confirmation fields; they start disabled
        /// and FieldsUpdate enables them for booking statuses.
        /// </summary>
        protected ObservableCollection<DynamicFormViewModel> bookingExtraFields;

        public ObservableCollection<DynamicFormViewModel> BookingExtraFields
        {
            get { return bookingExtraFields; }
            set
            {
                bookingExtraFields = value;

                OnPropertyChanged("BookingExtraFields");
            }
        }

        /// <summary>
        /// Template fields are always disabled; their values are read from the task contact through
        /// a "booking:column" mapping in InitFormField.
        /// </summary>
        protected ObservableCollection<DynamicFormViewModel> bookingTemplateFields;

        public ObservableCollection<DynamicFormViewModel> BookingTemplateFields
        {
            get { return bookingTemplateFields; }
            set
            {
                bookingTemplateFields = value;

                OnPropertyChanged("BookingTemplateFields");
            }
        }

        /// <summary>
        /// Filled by initNotes and ParseExternalNotes. Index 0 holds the note treated as the
        /// latest, which the LastEvent properties rely on.
        /// </summary>
        protected ObservableCollection<INote> contactNotes;

        public ObservableCollection<INote> ContactNotes
        {
            get { return contactNotes; }
            set
            {
                contactNotes = value;

                OnPropertyChanged("ContactNotes");
            }
        }


        /// <summary>
        /// Created in Initialize from the campaign's products only when a campaign exists; the
        /// product JSON builders and TaskHasProducts read its OrderProducts.
        /// </summary>
        protected AllProductsOrderViewModel _allProductOrders;

        public AllProductsOrderViewModel AllProductOrders
        {
            get { return _allProductOrders; }
            private set
            {
                if (_allProductOrders == value) { return; }

                _allProductOrders = value;

                OnPropertyChanged("AllProductOrders");
            }
        }

        /// <summary>
        /// The two column widths are written by the view and raise no notifications; they are
        /// persisted only when the splitter drag completes.
        /// </summary>
        private GridLength _commentColumnWidth;

        public GridLength CommentColumnWidth
        {
            get { return _commentColumnWidth; }
            set { _commentColumnWidth = value; }
        }

        private GridLength _taskColumnWidth;

        public GridLength TaskColumnWidth
        {
            get { return _taskColumnWidth; }
            set { _taskColumnWidth = value; }
        }

        private RelayCommand gridDragCompleted;

        /// <summary>
        /// Bound to the splitter's drag-completed event; it only persists both column widths.
        /// </summary>
        public ICommand GridDragCompleted
        {
            get
            {
                if (gridDragCompleted == null)
                {
                    gridDragCompleted = new RelayCommand(
                        (Action<object>)delegate { SaveColumnPositions(); });
                }
                return gridDragCompleted;
            }
        }

        /// <summary>
        /// Writes both widths into a clone of the settings and swaps the clone into App.Settings
        /// only after both values are set, then stores it in the local cache under the API key. Any
        /// exception, such as missing settings, is logged and swallowed, so a failed save never
        /// breaks the drag.
        /// </summary>
        private void SaveColumnPositions()
        {
            try
            {
                // Only the numeric part of each GridLength is stored, so a star width of 2* is
                // saved as "2" and a pixel width of 250 as "250"; the unit type is not kept.
                string newTaskWidth = TaskColumnWidth.Value.ToString();
                string newCommentWidth = CommentColumnWidth.Value.ToString();
                Settings copy = App.Settings.Clone();
                copy.Set("task_column_width", newTaskWidth);
                copy.Set("comment_column_width", newCommentWidth);
                App.Settings = copy;
                App.Settings.AddToCache(App.Database, App.API.Key);
            }
            catch (Exception ex)
            {
                Log.Instance.WriteLog("Failed to save TaskView GridSplitter position");
                Log.Instance.logException(ex);
            }
        }

        /// <summary>
        /// Not assigned anywhere in this class. GetAllFields and FieldsUpdate check it for null,
        /// but ShowBookingTab, GetResourcesForConfirmation, GetBookingResourcesJson and the booking
        /// date read in SaveTask do not.
        /// </summary>
        protected AllBookingsViewModel _allBookings;

        public AllBookingsViewModel AllBookings
        {
            get { return _allBookings; }
            set
            {
                if (_allBookings == value) { return; }

                _allBookings = value;

                OnPropertyChanged("AllBookings");
            }
        }

        protected bool _showBookings;

        /// <summary>
        /// ShowBookings and ShowOrders have private setters and are set once in Initialize from the
        /// campaign's flags, and for bookings also from the worker's BookingEnabled.
        /// </summary>
        public bool ShowBookings
        {
            get { return _showBookings; }
            private set
            {
                if (_showBookings == value) { return; }

                _showBookings = value;

                OnPropertyChanged("ShowBookings");
            }
        }

        protected bool _showOrders;

        public bool ShowOrders
        {
            get { return _showOrders; }
            private set
            {
                if (_showOrders == value) { return; }

                _showOrders = value;

                OnPropertyChanged("ShowOrders");
            }
        }

        protected ObservableCollection<ContactPhone> phoneNumbers;

        /// <summary>
        /// Built by getAvailablePhoneNumbers from the task contact. getContactJson reads each
        /// entry's NumberNotInUse flag and column name to blank out numbers marked as removed.
        /// </summary>
        public ObservableCollection<ContactPhone> AvailablePhoneNumbers
        {
            get { return phoneNumbers; }
            set
            {
                if (phoneNumbers == value) { return; }

                phoneNumbers = value;

                OnPropertyChanged("AvailablePhoneNumbers");
            }
        }

        /// <summary>
        /// These count properties return 0 instead of throwing when their collection is null; they
        /// raise no notifications of their own.
        /// </summary>
        public int ContactNoteCount
        {
            get
            {
                if (ContactNotes == null) { return 0; }
                return ContactNotes.Count;
            }
        }

        public int OrderNoteCount
        {
            get
            {
                if (ExternalOrdedHistories == null) { return 0; }
                return ExternalOrdedHistories.Count;
            }
        }

        public int BookingNoteCount
        {
            get
            {
                if (BookingHistories == null) { return 0; }
                return BookingHistories.Count;
            }
        }

        /// <summary>
        /// ExternalFields is replaced as a whole list by ParseExternalFields, while the booking and
        /// order history collections are cleared and refilled in place.
        /// </summary>
        public bool HasExternalFields
        {
            get { return ExternalFields != null && ExternalFields.Count > 0; }
        }

        protected List<HistoryInfoRow> _externalFields;
        public List<HistoryInfoRow> ExternalFields
        {
            get { return _externalFields; }
            set
            {
                if (_externalFields == value) { return; }

                _externalFields = value;
                OnPropertyChanged("ExternalFields");
            }
        }

        protected ObservableCollection<BookingHistory> _bookingHistories;
        public ObservableCollection<BookingHistory> BookingHistories
        {
            get { return _bookingHistories; }
            set
            {
                if (_bookingHistories == value) { return; }

                _bookingHistories = value;

                OnPropertyChanged("BookingHistories");
            }
        }

        protected ObservableCollection<ExternalOrderHistory> _externalOrdedHistories;
        public ObservableCollection<ExternalOrderHistory> ExternalOrdedHistories
        {
            get { return _externalOrdedHistories; }
            set
            {
                if (_externalOrdedHistories == value) { return; }

                _externalOrdedHistories = value;

                OnPropertyChanged("ExternalOrdedHistories");
            }
        }

        /// <summary>
        /// Null until ParseSalesData runs, which only the constructor taking a sales object or an
        /// outside call triggers.
        /// </summary>
        public Dictionary<string, string> Sales { get; set; }

        public List<Product> ProductList { get; set; }


        #endregion

        #region Delegates

        /// <summary>
        /// Callback type for GetTask and UpdateTask. GetTask may pass null, which tells the caller
        /// to discard the task.
        /// </summary>
        public delegate void TaskLoaded(Task task);

        #endregion

        #region Methods

        /// <summary>
        /// Disposal and explicit cleanup share the same path.
        /// </summary>
        protected override void OnDispose()
        {
            CleanUp();
        }

        /// <summary>
        /// Ask task from server
        ///
        /// if campaignview is open update listitem with new data,
        /// otherwise just fetch the task
        /// </summary>
        public void GetTask(bool fetchingNormalTask, TaskLoaded callback, bool notifyCollegues = true)
        {
            // A task with Id 0 exists only locally, so the callback receives the current object at
            // once, with no HTTP request, and colleagues get the same completion message as after
            // a real fetch.
            if (_task.Id == 0)
            {
                callback?.Invoke(_task);
                if (notifyCollegues) { Mediator.NotifyColleagues("Tehtävän kaikki tiedot haettu http-pyyntönä.", this); }
                return;
            }

            Log.Instance.WriteLog($"FETCH TASK {_task.Id}");

            // The campaign's TasksUpdated value is passed to the API only while the campaign is
            // open; otherwise null is sent.
            var editionIdentifier = _cmpg.IsOpen == true ? _cmpg.TasksUpdated : null;

            // The lambda runs when App.API reports back. Either task is non-null, or it is null
            // and error holds an Exception, a message text or nothing.
            App.API.GetTask(_task.Id, fetchingNormalTask, (task, error) =>
            {
                if (task == null)
                {
                    Console.WriteLine("GetTask returned with null task for request" + _task.Name);
                    Log.Instance.WriteLog("GetTask returned with null task for request " + _task.Id.ToString());

                    // An Exception error is treated as a transport failure: the existing local
                    // task is handed back unchanged and the cache is left alone.
                    if (error is Exception)
                    {
                        Log.Instance.WriteLog($"TASK {_task.Id} NOT FETCHED FROM SERVER");
                        callback?.Invoke(_task);

                        if (notifyCollegues) { this.Mediator.NotifyColleagues("Tehtävän kaikki tiedot haettu http-pyyntönä.", this); }

                        return;
                    }

                    // Any other error is classified by a case-insensitive substring match,
                    // defaulting to NotFound. For example, a message containing "Task is reserved
                    // by another user" becomes TaskIsLocked; a null error stays NotFound.
                    TaskErrorType errorType = TaskErrorType.NotFound;
                    if (error != null)
                    {
                        string errString = error.ToString().ToLower();
                        if (errString.Contains("invalid call time"))
                            errorType = TaskErrorType.InvalidCallTime;
                        else if (errString.Contains("task is reserved"))
                            errorType = TaskErrorType.TaskIsLocked;
                        else if (errString.Contains("task has changed"))
                            errorType = TaskErrorType.TaskHasChanged;
                    }


                    // A call request that cannot be fetched is always discarded: the callback gets
                    // null, no broadcast is sent and the cache is not touched.
                    if (this._task.Status == Data.Task.TaskStatus.Call)
                    {
                        Log.Instance.WriteLog(this._task.UserId == 0 ? "PUBLIC REDIAL FETCHED BUT RESERVED BY ANOTHER USER. DISCARD TASK." : "PERSONAL REDIAL NOT FOUND. DISCARD TASK.");
                        callback?.Invoke(null);

                        return;
                    }
                    else
                    {
                        // For other statuses, the cached copy is removed when the campaign is
                        // open, unless the task is only locked by someone else.
                        if (_cmpg.IsOpen && errorType != TaskErrorType.TaskIsLocked)
                        {
                            _task.RemoveFromCache(App.Database, App.API.Key);
                        }

                        // Only a locked task is handed back as the old object; every other error
                        // passes null. The broadcast carries the error type instead of this view
                        // model so listeners can react to the reason.
                        callback?.Invoke(errorType == TaskErrorType.TaskIsLocked ? this._task : null);

                        if (notifyCollegues) { this.Mediator.NotifyColleagues("Tehtävän kaikki tiedot haettu http-pyyntönä.", errorType); }

                        Log.Instance.WriteLog($"TASK {_task.Id} WAS NOT FOUND IN SERVER");
                        return;
                    }
                }

                Log.Instance.WriteLog($"GETTASK {task.Id} COMPLETE");

                // On success the whole task is replaced. The old phone collection is emptied
                // first, so anything still bound to that instance loses the previous contact's
                // numbers before the new collection is assigned.
                Task = task;
                AvailablePhoneNumbers.Clear();
                // Starts the activity that SaveTask or GetJObjectForCallHistoryUpdate later ends;
                // its start, end and duration become the history times in the saved payload.
                ApplicationActivity.Instance.Start(ApplicationActivity.Instance.Worker.TaskAssigned());

                AvailablePhoneNumbers = getAvailablePhoneNumbers();
                // Makes WPF re-run CanExecute so the call buttons reflect the new HasPhoneNumber
                // value.
                CommandManager.InvalidateRequerySuggested();
                callback?.Invoke(task);

                // The callback has already run; only the Mediator broadcast is suppressed while
                // the task is reserved.
                if (Reserved == false)
                {
                    /* Notify collegues only if task was not prefetched */
                    if (notifyCollegues) { this.Mediator.NotifyColleagues("Tehtävän kaikki tiedot haettu http-pyyntönä.", this); }
                }
            }, editionIdentifier);
        }

        /// <summary>
        /// Called by every constructor. ContactNotes must exist before initNotes runs, because
        /// initNotes clears and refills it. Form fields are not built here; the field collections
        /// stay empty until InitFields runs.
        /// </summary>
        private void Initialize(bool ignoreHideNotes = false)
        {
            if (Campaign != null)
            {
                ShowOrders = Campaign.OrdersActive;
                AllProductOrders = new AllProductsOrderViewModel(_service, _cmpg.Products);
                // The worker is cast to User, so any other worker type makes construction throw
                // InvalidCastException.
                ShowBookings = Campaign.BookingsActive && ((User)ApplicationActivity.Instance.Worker).BookingEnabled;
            }

            ShowBookingHistory = ((User)ApplicationActivity.Instance.Worker).BookingEnabled;

            OrderConfirmationEmail = new ConfirmationBuilder(ConfirmationType.OrderEmail);
            OrderConfirmationSms = new ConfirmationBuilder(ConfirmationType.OrderSms);
            BookingConfirmationEmail = new ConfirmationBuilder(ConfirmationType.BookingEmail);
            BookingConfirmationSms = new ConfirmationBuilder(ConfirmationType.BookingSms);

            ContactFields = new ObservableCollection<DynamicFormViewModel>();
            ContactNotes = new ObservableCollection<INote>();
            SaleFields = new ObservableCollection<DynamicFormViewModel>();
            BookingExtraFields = new ObservableCollection<DynamicFormViewModel>();
            BookingTemplateFields = new ObservableCollection<DynamicFormViewModel>();
            ExternalOrdedHistories = new ObservableCollection<ExternalOrderHistory>();
            BookingHistories = new ObservableCollection<BookingHistory>();

            // Built from the task contact as it stands at construction; GetTask rebuilds the list
            // after a fetch.
            AvailablePhoneNumbers = getAvailablePhoneNumbers();

            ShowContactInfoTab = true;

            // Runs last so the notes see the campaign's HideContactNotes setting and a fully
            // created ContactNotes collection.
            initNotes(ignoreHideNotes);
        }

        /// <summary>
        /// Builds the contact update object and, as a side effect, copies each mapped form value
        /// into _task.Contact. Contact-target fields map through the "prefix:column" text of their
        /// definition, custom fields go into a nested custom_fields object, and id, call_list_id
        /// and optional external_id are appended. Numbers marked not in use are then nulled. For
        /// example, a definition value "contact:town" writes the form value under "town".
        /// </summary>
        private string getContactJson()
        {
            JObject contactObject = new JObject();
            JObject customFields = new JObject();
            foreach (DynamicFormViewModel f in ContactFields)
            {

                // Fields without a name are skipped entirely and contribute nothing.
                if (f.Name != string.Empty)
                {

                    // The definition is looked up in the campaign's ContactFields by name; a field
                    // without a Contact-target definition is only considered as a custom field.
                    Field field = Utils.GetFieldByName(f.Name, _cmpg.ContactFields);
                    if (field != null && field.Target == TargetType.Contact)
                    {
                        String[] details;
                        if (field.Type != FieldType.Select)
                        {
                            details = field.Value.Split(':');
                        }
                        else
                        {
                            details = field.SelectedValue.Split(':');
                        }

                        // details[1] assumes the definition text contains a colon. JObject.Add
                        // throws if two form fields map to the same column, because the property
                        // already exists.
                        contactObject.Add(details[1], f.GetValue(details[1]));

                        Utils.SetFieldValue(details[1], f.GetValue(""), this._task.Contact);

                    }
                    else
                    {
                        // The contact's custom_fields string is rewritten after each custom field,
                        // so by the end it holds every custom field seen.
                        if (f.Target == TargetType.CustomFields)
                        {
                            customFields.Add(f.Name, f.GetValue(""));

                            Utils.SetFieldValue("custom_fields", customFields.ToString(), this._task.Contact);
                        }
                    }
                }
            }

            // Written after the loop, so they appear in every result; the result is therefore
            // never empty.
            contactObject.Add("id", this._task.Contact.Id.ToString());
            contactObject.Add("call_list_id", this._task.Contact.CallListId.ToString());
            if (!string.IsNullOrEmpty(_task.Contact.ExternalId))
            {
                contactObject.Add("external_id", _task.Contact.ExternalId);
            }
            if (customFields.Count > 0)
            {
                contactObject.Add("custom_fields", customFields);
            }


            // For each number marked not in use, the column is set to null only if the form still
            // holds exactly that number. For example, gsm "0401" marked removed and unchanged
            // gives "gsm": null; if the user typed a new gsm value, it is kept. Either way "0401"
            // is listed once in removed_numbers.
            System.Collections.Generic.List<ContactPhone> removed = AvailablePhoneNumbers.Where(p => p.NumberNotInUse).ToList();
            if (removed.Count > 0)
            {
                List<string> removedPhones = new List<string>();
                foreach (ContactPhone p in removed)
                {
                    string contactPhone = contactObject[p.FieldDbName] != null ? contactObject[p.FieldDbName].ToString() : "";
                    // Columns with no entry in the object compare as an empty string, which never
                    // equals a stored number.
                    if (contactPhone == p.Phone) // check that we didn't edit this number
                    {
                        contactObject.Remove(p.FieldDbName);
                        contactObject.Add(p.FieldDbName, null);
                    }

                    if (!removedPhones.Contains(p.Phone))
                    {
                        removedPhones.Add(p.Phone);
                    }
                }

                // Only added when at least one number was marked removed.
                contactObject.Add("removed_numbers", new JArray(removedPhones));
            }



            // Callers parse this text back into JSON tokens, so only its structure matters, not
            // its indentation.
            return contactObject.ToString(Formatting.Indented);
        }

        /// <summary>
        /// Generate JSON for selected products
        /// </summary>
        private string GetProductsJsonForConfirmation()
        {
            // Builds the product list used in confirmation templates, with names, group, code and
            // display prices. Keys are consecutive integers counted only over rows with a real
            // product. For example, rows A (Id 5), blank (Id 0) and B (Id 7) give {"0": A, "1":
            // B}.
            IDictionary<int, JObject> productsDictionary = new Dictionary<int, JObject>();
            int index = 0;

            foreach (ProductOrderViewModel product in this.AllProductOrders.OrderProducts)
            {
                if (product.Product != null && product.Product.Id != 0)
                {
                    // Prices and totals are formatted with two decimals in the current culture, so
                    // 12.5 becomes "12,50" under a comma-decimal culture and "12.50" otherwise.
                    JObject productObject = JObject.FromObject(new
                    {
                        name = product.Product.Name,
                        group_name = product.Product.GroupName,
                        code = product.Product.ProductCode,
                        price = product.Product.Price.ToString("0.00"),
                        price_with_vat = product.Product.PriceWithVat.ToString("0.00"),
                        vat = product.Product.Vat,
                        discount = product.Product.Discount,
                        quantity = product.Product.Quantity,
                        total = product.Total.ToString("0.00"),
                        total_with_vat = product.TotalWithVat.ToString("0.00")
                    });

                    productsDictionary.Add(index, productObject);

                    index++;
                }

            }

            // The same serializer settings are used by all of the JSON builders here.
            return JsonConvert.SerializeObject(productsDictionary, Formatting.Indented, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Objects, TypeNameAssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple });
        }

        /// <summary>
        /// Generate JSON for selected products
        /// </summary>
        private string getProductsJson()
        {
            // Server-side product payload: the same indexing as the confirmation list, but with
            // the product id, the external product id and the tax id instead of display names.
            IDictionary<int, JObject> productsDictionary = new Dictionary<int, JObject>();
            int index = 0;

            foreach (ProductOrderViewModel product in this.AllProductOrders.OrderProducts)
            {
                if (product.Product != null && product.Product.Id != 0)
                {
                    JObject productObject = JObject.FromObject(new
                    {
                        product_id = product.Product.Id,
                        price = product.Product.Price.ToString("0.00"),
                        price_with_vat = product.Product.PriceWithVat.ToString("0.00"),
                        vat = product.Product.Vat,
                        discount = product.Product.Discount,
                        quantity = product.Product.Quantity,
                        total = product.Total.ToString("0.00"),
                        total_with_vat = product.TotalWithVat.ToString("0.00"),
                        vektori_product_id = product.Product.VektoriProductId,
                        tax_id = product.Product.TaxId
                    });

                    productsDictionary.Add(index, productObject);

                    index++;
                }

            }

            return JsonConvert.SerializeObject(productsDictionary, Formatting.Indented, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Objects, TypeNameAssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple });
        }

        private string getSaleJson()
        {
            // A flat string map, so Dictionary.Add throws if two sale fields produce the same key,
            // for example two email confirmation fields both adding send_confirmation_email.
            IDictionary<string, string> saleFieldObject = new Dictionary<string, string>();

            foreach (DynamicFormViewModel f in SaleFields)
            {
                if (f.Name != string.Empty)
                {
                    Field field = Utils.GetFieldByName(f.Name, _cmpg.Fields);
                    // Sale definitions are looked up in the campaign's general Fields. Synthetic
                    // confirmation fields have no definition there, so they fall through to the
                    // checkbox branch.
                    if (field != null && field.Target == Data.TargetType.Sale && field.Type == FieldType.Select && field.SelectedValue != null)
                    {
                        // Store the id for delivery term, delivery method, payment term and billing
                        if (field.SelectedValue.Equals("delivery_term_id") || field.SelectedValue.Equals("delivery_method_id") || field.SelectedValue.Equals("payment_term_id") || field.SelectedValue.Equals("billing_method_id"))
                        {
                            saleFieldObject.Add(field.SelectedValue, f.GetValue(""));
                            continue;
                        }
                    }
                    // A confirmation field adds its send flag, "1" or "0", and the message text
                    // only when the box is checked and text exists; it then also falls through and
                    // adds its own address under its name. For example, checked email with text
                    // "Thanks" gives send_confirmation_email "1", confirmation_email "Thanks" and
                    // confirmation_email_address with the address.
                    if (f is DynamicFormCheckboxTextViewModel)
                    {
                        bool sended = (f as DynamicFormCheckboxTextViewModel).Checked;
                        if ((f as DynamicFormCheckboxTextViewModel).IsEmail)
                        {
                            saleFieldObject.Add("send_confirmation_email", sended ? "1" : "0");
                            
                            // IMPORTANT: If there is no checkbox option, passed email confirmation should be sent regardless of email address fields value, if it is enough for validation
                            string confirmation = sended ? (f as DynamicFormCheckboxTextViewModel).Content : "";
                            if (sended && !string.IsNullOrEmpty(confirmation))
                            {
                                saleFieldObject.Add("confirmation_email", confirmation);
                            }
                        }
                        else
                        {
                            saleFieldObject.Add("send_confirmation_sms", sended ? "1" : "0");

                            // IMPORTANT: If there is no checkbox option, passed SMS confirmation should be sent regardless of address fields value 
                            string confirmation = sended ? (f as DynamicFormCheckboxTextViewModel).Content : "";
                            if (sended && !string.IsNullOrEmpty(confirmation))
                            {
                                saleFieldObject.Add("confirmation_sms", confirmation);
                            }
                        }
                    }

                    // Every named field that did not hit the id-select continue ends up here under
                    // its own name.
                    saleFieldObject.Add(f.Name, f.GetValue(""));
                }


            }

            return JsonConvert.SerializeObject(saleFieldObject, Formatting.Indented, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Objects, TypeNameAssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple });
        }

        private string GetBookingJson()
        {
            // The result has two keys, template_fields and extra_fields, each a JSON object;
            // JObject.Add throws on duplicate names within either.
            IDictionary<string, JObject> bookingFields = new Dictionary<string, JObject>();
            JObject template = new JObject();
            JObject extra = new JObject();

            // Template fields use the column part after the colon of their definition, looked up
            // in the campaign's BookingFields.
            foreach (DynamicFormViewModel f in BookingTemplateFields)
            {
                if (f.Name != string.Empty)
                {
                    Field field = Utils.GetFieldByName(f.Name, _cmpg.BookingFields);
                    if (field != null && field.Target == TargetType.Template)
                    {
                        String[] details;

                        if (field.Type != FieldType.Select)
                        {
                            details = field.Value.Split(':');
                        }
                        else
                        {
                            details = field.SelectedValue.Split(':');
                        }

                        template.Add(details[1], f.GetValue(""));
                    }
                }
            }

            // Extra fields follow the same confirmation rules as getSaleJson, but the message keys
            // carry a booking_ prefix, while the send flags keep the same names.
            foreach (DynamicFormViewModel f in BookingExtraFields)
            {
                if (f.Name != string.Empty)
                {
                    if (f is DynamicFormCheckboxTextViewModel)
                    {
                        bool sended = (f as DynamicFormCheckboxTextViewModel).Checked;
                        if ((f as DynamicFormCheckboxTextViewModel).IsEmail)
                        {
                            extra.Add("send_confirmation_email", sended ? "1" : "0");
                            // IMPORTANT: If there is no checkbox option, passed email confirmation should be sent regardless of email address fields value, if it is enough for validation
                            string confirmation = sended ? (f as DynamicFormCheckboxTextViewModel).Content : "";
                            if (sended && !string.IsNullOrEmpty(confirmation))
                            {
                                extra.Add("booking_confirmation_email", confirmation);
                            }
                        }
                        else
                        {
                            extra.Add("send_confirmation_sms", sended ? "1" : "0");
                            // IMPORTANT: If there is no checkbox option, passed SMS confirmation should be sent regardless of address fields value 
                            string confirmation = sended ? (f as DynamicFormCheckboxTextViewModel).Content : "";
                            if (sended && !string.IsNullOrEmpty(confirmation))
                            {
                                extra.Add("booking_confirmation_sms", confirmation);
                            }
                        }
                    }

                    extra.Add(f.Name, f.GetValue(""));
                }
            }

            // Both objects are always present, even when empty.
            bookingFields.Add("template_fields", template);
            bookingFields.Add("extra_fields", extra);

            return JsonConvert.SerializeObject(bookingFields, Formatting.Indented, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Objects, TypeNameAssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple });
        }

        /// <summary>
        /// Generate JSON for selected resources
        /// </summary>
        private string GetResourcesForConfirmation()
        {
            // Selected booking resources with display names for the confirmation templates, keyed
            // 0, 1, 2 and so on in selection order. AllBookings must be set.
            IDictionary<int, JObject> resources = new Dictionary<int, JObject>();
            int index = 0;

            foreach (Resource resource in this.AllBookings.GetSelectedResources())
            {
                JObject bookingObject = JObject.FromObject(new
                {
                    booking_object_id = resource.Id,
                    name = resource.Name,
                    group_name = resource.GroupName,
                    code = resource.ResourceCode
                });

                resources.Add(index, bookingObject);

                index++;
            }

            return JsonConvert.SerializeObject(resources, Formatting.Indented, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Objects, TypeNameAssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple });
        }

        /// <summary>
        /// Generate JSON for selected booking resources
        /// </summary>
        private string GetBookingResourcesJson()
        {
            // Server-side resource list with only the two ids per selected resource, keyed like
            // the confirmation list.
            IDictionary<int, JObject> bookingResources = new Dictionary<int, JObject>();
            int index = 0;

            foreach (Resource resource in AllBookings.GetSelectedResources())
            {
                JObject bookingObject = JObject.FromObject(new
                {
                    booking_object_id = resource.Id,
                    booking_object_hitcall_id = resource.HitCallResourceId,
                });

                bookingResources.Add(index, bookingObject);

                index++;
            }

            return JsonConvert.SerializeObject(bookingResources, Formatting.Indented, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Objects, TypeNameAssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple });
        }

        /// <summary>
        /// IF THIS IS ALTERED, Task.cs => updateTaskFromCache() must also be altered!!!
        /// </summary>
        public JObject GetJObjectForCallHistoryUpdate(TaskPhoneCall callData)
        {
            // Builds a stored-request version of the call result for the call history. Unlike
            // SaveTask it has no booking data, status name, call type or contact update, and sends
            // the status id under _status_qc_id. It ends the current activity just as SaveTask
            // does.
            string sale = "";
            string products = "";
            // Ending the activity fixes the history start, end and wrap-up duration written below.
            Activity activity = ApplicationActivity.Instance.End(ApplicationActivity.Instance.Worker.TaskCompleted());

            if (Status.IsOrderOrOffer(callData.Status))
            {
                sale = getSaleJson();
                products = getProductsJson();
            }

            string contactJson = getContactJson();

            // A call with no status is saved with status id 0.
            int statusId = callData.Status == null ? 0 : callData.Status.Id;
            string answered = callData.Answered ? "Yes" : "No";
            // With a status, its CountAsAnswered value replaces the Yes/No from the call data as
            // text; without one, "Yes" or "No" stays.
            answered = callData.Status == null ? answered : callData.Status.CountAsAnswered.ToString();

            JObject obj = JObject.FromObject(new
            {
                apikey = App.API.Key,
                task_id = this._task.Id,
                sale = JsonConvert.DeserializeObject(sale),
                products = JsonConvert.DeserializeObject(products),
                _status_qc_id = statusId,
                duration = callData.CallDuration,
                answered = answered,
                incoming = callData.IsIncoming ? 1 : 0,
                call_start_time = callData.CallStartTime,
                call_end_time = callData.CallEndTime,
                phonenumber = callData.PhoneNumber,
                call_request_time = callData.CallRequestDateTime,
                saved_call_id = callData.SavedCallId,
                vektori_call_id = callData.VektoriCallId,
                personal_redial = Convert.ToInt32(callData.IsPersonalCallRequest),
                history_start_time = Utils.DateTimeToMySQL(activity.StartTime),
                history_end_time = Utils.DateTimeToMySQL(activity.EndTime),
                history_wrapup_duration = activity.Duration,
                online_duration = callData.OnlineDuration,
                comment = callData.Comment,
                campaign_id = this._task.CampaignId
            });
            // The object is wrapped by API.ToStoredRequest before being returned.
            return API.ToStoredRequest(obj);
        }

        private bool TaskHasProducts()
        {
            // Counts any row in the order list, including rows without a product; the JSON
            // builders skip such rows later.
            return AllProductOrders != null && AllProductOrders.OrderProducts.Count > 0;
        }

        /// <summary>
        /// Turns the finished call and the current form into one payload. With readyToSend true, it
        /// first calls DeleteFilesFromTask with the campaign's record flags, then queues the
        /// payload as ready and records the task as recently saved; with false, it only stores the
        /// payload for later sending. The activity is always ended here.
        /// </summary>
        public virtual void SaveTask(TaskPhoneCall callData, bool readyToSend = true)
        {
            Log.Instance.WriteLog("SAVE TASK");

            string sale = "";
            string products = "";
            string bookingFields = string.Empty;
            string bookingResources = string.Empty;

            DateTime bookingStartTime = DateTime.MinValue;
            DateTime bookingEndTime = DateTime.MinValue;

            // Ends the activity started by GetTask; calling SaveTask twice for the same task ends
            // it twice.
            Activity activity = ApplicationActivity.Instance.End(ApplicationActivity.Instance.Worker.TaskCompleted());

            if (callData.Status != null)
            {
                // Sale data is attached for order or offer statuses, and for the combined
                // order/offer/booking action only when product rows exist. Without a status, none
                // is attached.
                if (Status.IsOrderOrOffer(callData.Status) || (callData.Status.Action == Status.ActionType.Order_Offer_And_Booking && TaskHasProducts()))
                {
                    sale = getSaleJson();
                    products = getProductsJson();
                }
            }

            // The booking JSON and selected resources need AllBookings to be set.
            if (Status.IsBooking(callData.Status))
            {
                bookingFields = GetBookingJson();
                bookingResources = GetBookingResourcesJson();
                // If reading either date throws, the remaining value stays at MinValue. For
                // example, a start that reads fine followed by an end that throws leaves only the
                // start set, and both booking times are then left out below.
                try
                {
                    bookingStartTime = AllBookings.StartDate.GetDateTimeValue();
                    bookingEndTime = AllBookings.EndDate.GetDateTimeValue();
                }
                catch
                {
                }
            }

            // Called even when no sale or booking is sent; it also copies form values into
            // _task.Contact.
            string contactJson = getContactJson();

            int statusId = callData.Status == null ? 0 : callData.Status.Id;
            string answered = callData.Answered ? "Yes" : "No";

            // Only statuses that pass IsNotCallRequestOrOffer override the Yes/No answer with
            // CountAsAnswered.
            if (callData.Status != null && Status.IsNotCallRequestOrOffer(callData.Status))
                answered = callData.Status.CountAsAnswered.ToString();

            // Sections that were not built are empty strings, which deserialize to null, so those
            // keys are sent with null values. call_type is "gsm" for an online GSM phone,
            // "offline" for an offline one, and "voip" otherwise.
            JObject obj = JObject.FromObject(new
            {
                apikey = App.API.Key,
                task_id = this._task.Id,
                sale = JsonConvert.DeserializeObject(sale),
                products = JsonConvert.DeserializeObject(products),
                booking = JsonConvert.DeserializeObject(bookingFields),
                booking_objects = JsonConvert.DeserializeObject(bookingResources),
                status_qc_id = statusId,
                status = callData.Status == null ? null : callData.Status.Name,
                duration = callData.CallDuration,
                answered = answered,
                incoming = callData.IsIncoming ? 1 : 0,
                call_start_time = callData.CallStartTime,
                call_end_time = callData.CallEndTime,
                phonenumber = callData.PhoneNumber,
                call_request_time = callData.CallRequestDateTime,
                saved_call_id = callData.SavedCallId,
                vektori_call_id = callData.VektoriCallId,
                personal_redial = Convert.ToInt32(callData.IsPersonalCallRequest),
                history_start_time = Utils.DateTimeToMySQL(activity.StartTime),
                history_end_time = Utils.DateTimeToMySQL(activity.EndTime),
                history_wrapup_duration = activity.Duration,
                online_duration = callData.OnlineDuration,
                comment = callData.Comment,
                campaign_id = this._task.CampaignId,
                call_type = App.IsGSMPhone() ? App.Phone.IsOnline ? "gsm" : "offline" : "voip"
            });

            // These optional ids are added only when positive, so a new sale or booking is sent
            // without them.
            if (this._task.oldSaleId > 0)
            {
                obj["sale_id"] = this._task.oldSaleId;
            }
            if (this._task.oldBookingId > 0)
            {
                obj["booking_id"] = this._task.oldBookingId;
            }

            if (this._task.MoveListContactId > 0)
            {
                obj["move_list_contact_id"] = this._task.MoveListContactId;
            }

            // Both booking times must have been read; a lone start or end time is not sent.
            if (bookingStartTime > DateTime.MinValue && bookingEndTime > DateTime.MinValue)
            {
                obj["booking_start_time"] = Utils.DateTimeToMySQL(bookingStartTime);
                obj["booking_end_time"] = Utils.DateTimeToMySQL(bookingEndTime);
            }

            // The contact JSON always holds at least id and call_list_id, so update_contact is
            // present in every payload, nested under a "contact" key.
            if (contactJson.Length > 0)
            {

                JObject json = JObject.FromObject(new
                {
                    contact = JsonConvert.DeserializeObject(contactJson)
                });

                obj["update_contact"] = json;
            }

            // Recording cleanup runs before the payload is queued, and only for a send that is
            // ready.
            if (readyToSend)
            {
                App.API.DeleteFilesFromTask(callData.RequestItemId, this.Campaign.RecordClosure, this.Campaign.RecordCall, this.Campaign.RecordIncoming);
            }

            if (readyToSend)
            {
                Log.Instance.WriteLog("MARK TASK AS READY IN REQUEST QUEUE");
                App.API.SaveTask(obj, callData.RequestItemId, true);

                // A task counts as a callback when the call data has a call request time.
                bool isACallback = callData.CallRequestDateTime == null ? false : true;

                App.API.RequestQueue.AddTaskToRecentlySaved(this._task.Id, isACallback);
            }
            // Task to be cached for later (in case of weak link)
            else
            {
                Log.Instance.WriteLog("CACHE TASK TO CALL HISTORY FOR LATER");
                // The false flag stores the payload without marking it ready.
                App.API.SaveTask(obj, callData.RequestItemId, false);
            }
        }

        public void CacheTask(TaskPhoneCall callData)
        {
            // Goes through the same payload building as a final save, including ending the
            // activity, but the payload is only stored for later.
            Log.Instance.WriteLog("CACHE TASK");
            SaveTask(callData, false);
            Log.Instance.WriteLog("CACHE TASK END");
        }

        /// <summary>
        /// Must use contact fields
        /// </summary>
        public void UpdateTask(RedialTime updateRedial, TaskLoaded callback)
        {
            // Saves form edits without a call result and hands the server's updated task to the
            // callback, which must not be null. Sale and product data are included only for offer
            // tasks, the contact update always, and a redial only when a date is set.
            string sale = "";
            string products = "";

            if (this.Task.Status == Data.Task.TaskStatus.Offer)
            {
                sale = getSaleJson();
                products = getProductsJson();
            }

            String contactJson = getContactJson();
            string updateRedialJson = "";

            // The new dial time is the date part plus the hours and minutes; for example, any date
            // with Hours 14 and Mins 30 becomes that day at 14:30. A null RedialTime or an unset
            // date leaves redial empty, which serializes as null.
            if (updateRedial != null && updateRedial.Date > DateTime.MinValue)
            {
                DateTime newDialAfter = updateRedial.Date.Date;
                newDialAfter = newDialAfter.AddHours(Convert.ToDouble(updateRedial.Hours));
                newDialAfter = newDialAfter.AddMinutes(Convert.ToDouble(updateRedial.Mins));

                updateRedialJson = JsonConvert.SerializeObject(JObject.FromObject(new { dial_after = Utils.DateTimeToMySQL(newDialAfter), comment = updateRedial.Description, is_personal = Convert.ToInt32(updateRedial.IsPersonal) }),
                    Formatting.Indented,
                    new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Objects, TypeNameAssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple }
                    );
            }

            // Empty strings for sale, products or redial deserialize to null, so those keys are
            // sent as null.
            JObject data = JObject.FromObject(new
            {
                apikey = App.API.Key,
                task_id = this._task.Id,
                sale = JsonConvert.DeserializeObject(sale),
                products = JsonConvert.DeserializeObject(products),
                campaign_id = this._task.CampaignId,
                contact = JsonConvert.DeserializeObject(contactJson, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Objects, TypeNameAssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Full }),
                redial = JsonConvert.DeserializeObject(updateRedialJson)
            });


            // When the campaign has an external service and the worker has an access token,
            // contact, contact-person and sales data are derived from the same payload and sent
            // first, before the main update.
            if (this.Campaign.HasExternalService && !String.IsNullOrEmpty(((User)ApplicationActivity.Instance.Worker).AccessToken))
            {
                JObject vektori = JObject.FromObject(new
                {
                    contactdata = Contact.GetContactData(data["contact"]),
                    contactpersons = Contact.getContactPersonsData(data["contact"]),
                    sales = Contact.GetSalesData(data)
                });
                App.API.UpdateVektoriCall(vektori);
            }

            // The callback runs whenever App.API reports back, with whatever task it returns.
            App.API.UpdateContactAndTask(data, (updatedTask) =>
            {
                callback.Invoke(updatedTask);
            });

        }

        // Format which fields are shown and which are hidden
        protected void FieldsUpdate(Status status)
        {
            // Enables sale fields only for order or offer statuses and booking fields only for
            // booking statuses, then re-runs the validation of every field and of both booking
            // dates against the status. Call it whenever the chosen status changes.
            bool isOrderOrOffer = Status.IsOrderOrOffer(status);
            bool isBooking = Status.IsBooking(status);

            for (int i = 0; i < SaleFields.Count; i++)
            {
                SaleFields[i].Enabled = isOrderOrOffer;
            }


            for (int i = 0; i < BookingTemplateFields.Count; i++)
            {
                BookingTemplateFields[i].Enabled = isBooking;
            }

            for (int i = 0; i < BookingExtraFields.Count; i++)
            {
                BookingExtraFields[i].Enabled = isBooking;
            }

            // Validation runs on all fields, including disabled ones.
            foreach (DynamicFormViewModel contactField in this.ContactFields)
            {
                contactField.triggerValidation(status);
            }

            foreach (DynamicFormViewModel saleField in this.SaleFields)
            {
                saleField.triggerValidation(status);
            }

            foreach (DynamicFormViewModel bookingField in this.BookingExtraFields)
            {
                bookingField.triggerValidation(status);
            }

            foreach (DynamicFormViewModel templateField in this.BookingTemplateFields)
            {
                templateField.triggerValidation(status);
            }

            // The date checks are skipped when no booking view model is set.
            if(this.AllBookings != null)
            {
                this.AllBookings.StartDate.triggerValidation(status);
            }

            if(this.AllBookings != null)
            {
                this.AllBookings.EndDate.triggerValidation(status);
            }
        }

        public void SetReserved(bool reserve)
        {
            // The flag is set before the broadcast, so listeners already see Reserved as true.
            Reserved = reserve;
            Mediator.NotifyColleagues<TaskViewModel>("Soittopyyntö on asetettu seuraavaksi soittopyynnöt-popupista", this);
        }

        /// <summary>
        /// Changes the passed campaign field itself, not a copy. A phone column becomes an
        /// SMS-capable number field when the worker has SMS and the campaign has manual SMS on. For
        /// example, "contact:gsm" qualifies, while "contact:email" or "contact:a:b" do not.
        /// </summary>
        protected Field ChangeNumberField(Field f)
        {

            if (f.Value.Contains(":") && ((User)ApplicationActivity.Instance.Worker).SmsEnabled && Campaign.SmsManualActivated)
            {
                String[] details = f.Value.Split(':');
                // The column name is compared in lower case against the phone list.
                if (details.Length == 2 && _phoneFieldNames.Contains(details[1].ToLower()))
                {
                    f.Type = FieldType.NumberToSms;
                }
            }

            return f;
        }

        /// <summary>
        /// Shared by ChangeNumberField and FindPhonenumberFromContact. Its order decides which
        /// number FindPhonenumberFromContact picks, since the first non-empty column wins.
        /// </summary>
        private string[] _phoneFieldNames = new string[]
        {
            "marketing_manager_phone",
            "phone",
            "phone2",
            "gsm",
            "gsm2",
            "contact_1_phone",
            "contact_2_phone",
            "contact_3_phone",
            "contact_4_phone"
        };

        protected void InitFields(bool ignoreHideNotes = false)
        {
            // Rebuilds everything from scratch, so repeated calls do not duplicate fields or
            // histories.
            ContactFields.Clear();
            SaleFields.Clear();
            BookingExtraFields.Clear();
            BookingTemplateFields.Clear();
            ExternalOrdedHistories.Clear();
            BookingHistories.Clear();

            // Notes are rebuilt first, so ParseExternalNotes at the end can remove the single
            // external note that initNotes may have added.
            initNotes(ignoreHideNotes);

            // Assigns an empty array on the shared campaign object itself, so later readers also
            // see a non-null list.
            if (_cmpg.BookingFields == null)
                _cmpg.BookingFields = new Field[] { };

            // Each definition is cloned, so InitFormField and the form work on their own Field
            // objects. Campaign fields come first, then contact fields and then booking fields,
            // which sets the order within each collection.
            foreach (Field f in _cmpg.Fields)
            {
                InitFormField(f.Clone());
            }

            // Contact definitions pass through ChangeNumberField before cloning, so the change to
            // an SMS number type is made on the campaign's own definition.
            foreach (Field f in _cmpg.ContactFields)
            {
                ChangeNumberField(f);
                InitFormField(f.Clone());
            }

            foreach (Field f in _cmpg.BookingFields)
            {
                InitFormField(f.Clone());
            }

            // Confirmation fields are appended after the campaign fields, so they appear last in
            // their collection.
            if (_cmpg.OrderConfirmationEnabled)
            {
                InitOrderConfirmationField();
            }

            if (_cmpg.SmsConfirmationEnabled && ((User)ApplicationActivity.Instance.Worker).SmsEnabled)
            {
                InitOrderSmsConfirmationField();
            }

            if (_cmpg.BookingConfirmationEnabled)
            {
                InitBookingConfirmationField();
            }

            if (_cmpg.SmsBookingConfirmationEnabled && ((User)ApplicationActivity.Instance.Worker).SmsEnabled)
            {
                InitBookingSmsConfirmationField();
            }

            // Runs only after all fields, including confirmation fields, exist, because it scans
            // them for template text.
            SetConfirmationData();

            // Overrides the values of the standard contact columns after the fields are built.
            AssignContactFieldValues(_task);

            // If the external info is not valid JSON, the parse error is swallowed and each parser
            // below returns early on null.
            if (!string.IsNullOrEmpty(_task.Contact.ExternalInfo))
            {
                JObject infoJson = null;

                try
                {
                    infoJson = JObject.Parse(_task.Contact.ExternalInfo.ToString());
                }
                catch (System.Exception)
                {

                }

                // Fields are replaced, while booking histories, order histories and notes are
                // appended to the collections cleared above.
                ParseExternalFields(infoJson);
                ParseBookingHistory(infoJson);
                ParseExternalOrderHistory(infoJson);
                ParseExternalNotes(infoJson);
            }
        }

        /// <summary>
        /// Creation of form fields
        /// </summary>
        private void InitFormField(Field field)
        {
            /* Added field to viewmodel */
            DynamicFormViewModel fieldViewModel = new DynamicFormViewModel(field, this._service);

            // Builds the form view model for one cloned definition, fills select choices, resolves
            // the initial value and routes the field by Target. Values of the form
            // "contact:column" read from the task contact and "campaign:column" read from the
            // campaign.
            InitExternalField(fieldViewModel);

            // SMS number fields get the campaign and contact ids; the contact id is 0 when there
            // is no contact.
            if (field.Type == FieldType.NumberToSms)
            {
                fieldViewModel.CampaignId = _cmpg.Id;
                fieldViewModel.ContactId = _task != null && _task.Contact != null ? _task.Contact.Id : 0;
            }

            // Starts from the definition's raw value; the code below replaces it when it names a
            // contact or campaign column.
            string value = fieldViewModel.Value;

            // These four contact selects are editable in the form.
            if (field.SelectedValue != null)
            {
                String targetSelect = field.SelectedValue;
                
                if (targetSelect == "contact:sector" || 
                    targetSelect == "contact:town" || 
                    targetSelect == "contact:contact_status_id" || 
                    targetSelect == "contact:contact_user_id" )
                {
                    fieldViewModel.IsEditable = true;
                }
            }

            // Only two-part values on non-date, non-select fields are resolved. For example, a
            // text field "contact:town" shows the contact's town, a missing value becomes empty,
            // and other prefixes such as "booking:x" keep the raw text.
            if (value.Contains(":") && fieldViewModel.Type != FieldType.Date && fieldViewModel.Type != FieldType.Select)
            {
                String[] details = value.Split(':');
                if (details.Length == 2)
                {
                    String detailsPath = details[0].ToLower();
                    switch (detailsPath)
                    {
                        case "contact":
                            if (_task != null)
                            {
                                var fieldvalue = Utils.GetFieldValue(_task.Contact, details[1]);
                                value = fieldvalue == null ? string.Empty : fieldvalue.ToString();
                            }
                            else
                                value = string.Empty;
                            break;
                        case "campaign":
                            // The campaign value is cast to string, so a non-string value throws
                            // InvalidCastException.
                            value = (string)Utils.GetFieldValue(_cmpg, details[1]);
                            break;
                    }
                }
            }


            // Custom fields take their value from the contact's custom_fields JSON, matched by
            // exact property name; the first match wins.
            if (fieldViewModel.Target == TargetType.CustomFields)
            {
                JProperty customField = null;
                if (this.Task.Contact.CustomFields != null)
                {
                    JObject json = JObject.Parse(this.Task.Contact.CustomFields);
                    foreach (JProperty prop in json.Properties())
                    {
                        if (prop.Name.Equals(fieldViewModel.Name))
                        {
                            customField = prop;
                            break;
                        }
                    }
                }


                // With no stored value, the resolved value is used and the time parts and
                // selection are cleared.
                if (customField == null)
                {
                    fieldViewModel.Value = value;
                    fieldViewModel.DateTimeHourValue = null;
                    fieldViewModel.DateTimeMinuteValue = null;
                    fieldViewModel.SelectedValue = null;
                }
                else if (fieldViewModel.Type == FieldType.TextArea || fieldViewModel.Type == FieldType.CheckBox || fieldViewModel.Type == FieldType.Select)
                {
                    // For these types the stored value goes to SelectedValue, while Value keeps
                    // the definition's own value.
                    fieldViewModel.SelectedValue = customField.Value.ToString();
                    fieldViewModel.Value = field.Value;
                }
                else if (fieldViewModel.Type == FieldType.Date)
                {
                    // Dates are split into the view model's date and time parts.
                    fieldViewModel.SetDateTimeFieldValues(customField.Value.ToString());
                }
                else
                {
                    fieldViewModel.Value = customField.Value.ToString();
                }
            }

            else if (fieldViewModel.Type == FieldType.Date && fieldViewModel.GetFieldName().Equals("contact:contact_time"))
            {
                // The contact time is shown as a date field rather than as a resolved string.
                fieldViewModel.SetDateTimeFieldValues(_task.Contact.ContactTime);
            }
            else
            {
                fieldViewModel.Value = value;
            }


            // Sale fields start disabled; FieldsUpdate enables them for order or offer statuses.
            if (fieldViewModel.Target == Data.TargetType.Sale)
            {
                fieldViewModel.Enabled = false; // unless offer task
                SaleFields.Add(fieldViewModel);
            }
            else if (fieldViewModel.Target == Data.TargetType.Template)
            {
                // Template values are read again through a "booking:column" mapping on the
                // contact, which the contact/campaign switch above left untouched. Any other form
                // gives an empty value.
                string templateValue = string.Empty;
                String[] details = value.Split(':');
                if (details.Length == 2 && details[0].ToLower() == "booking" && _task != null)
                {
                    var templateObj = Utils.GetFieldValue(_task.Contact, details[1]);
                    templateValue = templateObj != null ? templateObj.ToString() : string.Empty;
                }

                // Template fields are never enabled by FieldsUpdate either, since it only changes
                // their Enabled flag for booking statuses.
                fieldViewModel.Enabled = false;
                fieldViewModel.Value = templateValue;
                BookingTemplateFields.Add(fieldViewModel);
            }
            else if (fieldViewModel.Target == Data.TargetType.Booking)
            {
                // Booking extra fields start disabled; FieldsUpdate enables them for booking
                // statuses.
                fieldViewModel.Enabled = false; // unless booking task
                BookingExtraFields.Add(fieldViewModel);
            }
            else
            {
                // All remaining fields are contact fields and are always editable.
                fieldViewModel.Enabled = true;
                ContactFields.Add(fieldViewModel);
            }
        }

        private void InitOrderConfirmationField()
        {
            // Builds a synthetic email address field for order confirmations. It is required only
            // when the campaign requires order confirmation, and defaults to the contact's Email,
            // or Email2 when Email is empty. It shares its name with the booking email field, but
            // the two land in different collections, so the sale and booking JSON never collide.
            string fieldName = "confirmation_email_address";
            string lang = _service.Lang("lng_orderconfirmation");
            Field field = new Field()
            {
                Name = fieldName,
                DisplayName = lang,
                Type = FieldType.Email,
                Target = TargetType.Sale,
                IsRequired = _cmpg.OrderConfirmationRequired ? RequiredType.Yes : RequiredType.No
            };

            // Wraps the field with the campaign's order confirmation message and its show and edit
            // flags; the view model is created before the default address is set on the field.
            DynamicFormCheckboxTextViewModel formField = new DynamicFormCheckboxTextViewModel(field, _service, Campaign.OrderConfirmationMessage, true, true, _cmpg.ShowOrderConfirmationMessage, _cmpg.EditOrderConfirmationMessage);
            formField.CheckboxDisplayName = _service.Lang("lng_sendorderconfirmationto");
            // Check if the email address is empty or not

            if (!string.IsNullOrEmpty(Task.Contact.Email))
            {
                field.Value = Task.Contact.Email;
            }
            else if (!string.IsNullOrEmpty(Task.Contact.Email2))
            {
                field.Value = Task.Contact.Email2;
            }

            // Starts disabled like any sale field, with value-change handling turned off.
            formField.IgnoreValueChanged = true;
            formField.Enabled = false;

            this.SaleFields.Add(formField);
        }

        private void InitOrderSmsConfirmationField()
        {
            // Synthetic phone field for order SMS confirmations, required only when the campaign
            // requires it.
            string fieldName = "confirmation_phonenumber";
            string lang = _service.Lang("lng_ordersmsconfirmation");
            Field field = new Field()
            {
                Name = fieldName,
                DisplayName = lang,
                Type = FieldType.Gsm,
                Target = TargetType.Sale
            };

            field.IsRequired = _cmpg.SmsOrderConfirmationRequired ? RequiredType.Yes : RequiredType.No;

            DynamicFormCheckboxTextViewModel formField = new DynamicFormCheckboxTextViewModel(field, _service, Campaign.SmsOrderConfirmationMessage, false, true, _cmpg.ShowSmsOrderConfirmationMessage, _cmpg.EditSmsOrderConfirmationMessage);
            formField.CheckboxDisplayName = _service.Lang("lng_sendordersmsconfirmationto");

            // DEFAULT TO GSM field if it has a value
            field.Value = FindPhonenumberFromContact(Task.Contact);

            // The default number, set just above, is the first non-empty column in the shared
            // phone list, falling back to empty.
            formField.IgnoreValueChanged = true;
            formField.Enabled = false;

            this.SaleFields.Add(formField);
        }

        private void InitBookingConfirmationField()
        {
            string fieldName = "confirmation_email_address";
            string lang = _service.Lang("lng_bookingconfirmation");
            // Booking email confirmation field. Its required flag uses RequiredType.Booking
            // instead of Yes, so the requirement is tied to booking statuses.
            Field field = new Field()
            {
                Name = fieldName,
                DisplayName = lang,
                Type = FieldType.Email,
                Target = TargetType.Booking,
                IsRequired = _cmpg.BookingConfirmationRequired ? RequiredType.Booking : RequiredType.No,
            };

            DynamicFormCheckboxTextViewModel formField = new DynamicFormCheckboxTextViewModel(field, _service, Campaign.BookingConfirmationMessage, true, false, _cmpg.ShowBookingConfirmationMessage, _cmpg.EditBookingConfirmationMessage);
            formField.CheckboxDisplayName = _service.Lang("lng_sendbookingconfirmationto");
            // Check if the email address is empty or not

            if (!string.IsNullOrEmpty(Task.Contact.Email))
            {
                field.Value = Task.Contact.Email;
            }
            else if (!string.IsNullOrEmpty(Task.Contact.Email2))
            {
                field.Value = Task.Contact.Email2;
            }

            formField.IgnoreValueChanged = true;
            formField.Enabled = false;

            this.BookingExtraFields.Add(formField);
        }

        private void InitBookingSmsConfirmationField()
        {
            // Booking SMS confirmation field, built like the order SMS field but placed among the
            // booking extra fields.
            string fieldName = "confirmation_phonenumber";
            string lang = _service.Lang("lng_bookingsmsconfirmation");
            Field field = new Field()
            {
                Name = fieldName,
                DisplayName = lang,
                Type = FieldType.Gsm,
                Target = TargetType.Booking,
            };

            // Also tied to booking statuses through RequiredType.Booking.
            field.IsRequired = _cmpg.SmsBookingConfirmationRequired ? RequiredType.Booking : RequiredType.No;

            DynamicFormCheckboxTextViewModel formField = new DynamicFormCheckboxTextViewModel(field, _service, Campaign.SmsBookingConfirmationMessage, false, false, _cmpg.ShowSmsBookingConfirmationMessage, _cmpg.EditSmsBookingConfirmationMessage);
            formField.CheckboxDisplayName = _service.Lang("lng_sendbookingsmsconfirmationto");

            // DEFAULT TO GSM field if it has a value
            field.Value = FindPhonenumberFromContact(Task.Contact);

            formField.IgnoreValueChanged = true;
            formField.Enabled = false;

            this.BookingExtraFields.Add(formField);

        }

        private void InitExternalField(DynamicFormViewModel formField)
        {
            // Fields without a target name are left untouched.
            string target = formField.GetFieldName();

            if (string.IsNullOrEmpty(target))
                return;

            // Fills select choices from the campaign's matching list. Contact targets carry the
            // "contact:" prefix, while sale targets use bare id names. A missing list or an
            // unknown target leaves the field as built.
            if (target.Equals("contact:contact_status_id") && Campaign.ContactStatuses != null)
            {
                formField.SetValues(Campaign.ContactStatuses);
            }
            else if (target.Equals("contact:contact_user_id") && Campaign.ContactUsers != null)
            {
                formField.SetValues(Campaign.ContactUsers);
            }
            else if (target.Equals("payment_term_id") && Campaign.PaymentTerms != null)
            {
                formField.SetValues(Campaign.PaymentTerms);
            }
            else if (target.Equals("billing_method_id") && Campaign.BillingMethods != null)
            {
                formField.SetValues(Campaign.BillingMethods);
            }
            else if (target.Equals("delivery_method_id") && Campaign.DeliveryMethods != null)
            {
                formField.SetValues(Campaign.DeliveryMethods);
            }
            else if (target.Equals("delivery_term_id") && Campaign.DeliveryTerms != null)
            {
                formField.SetValues(Campaign.DeliveryTerms);
            }
        }

        /**
         * Assign default Contact fields to the fields in the task contact form
         */
        private void AssignContactFieldValues(Task task)
        {
            // Each call sets one standard contact column into its form field; the last six pass
            // true because their stored value is an id matched against the select items.
            this.AssignContactFieldValue("sector", task.Contact.Sector);
            this.AssignContactFieldValue("town", task.Contact.Town);
            this.AssignContactFieldValue("contact_status_id", task.Contact.ContactStatusId, true);
            this.AssignContactFieldValue("contact_user_id", task.Contact.ContactUserId, true);
            // These four look for definitions named without the _id suffix, such as
            // "contact:billing_method".
            this.AssignContactFieldValue("billing_method", task.Contact.BillingMethod, true);
            this.AssignContactFieldValue("payment_term", task.Contact.PaymentTerm, true);
            this.AssignContactFieldValue("delivery_term", task.Contact.DeliveryTerm, true);
            this.AssignContactFieldValue("delivery_method", task.Contact.DeliveryMethod, true);
        }

        /// <summary>
        /// Find last confirmation setup and update everything to match it
        /// </summary>
        private void SetConfirmationData()
        {
            // For every checkbox-text field with content, the matching builder is seeded with that
            // content, provided the campaign shows that kind of message. A later field of the same
            // kind overwrites an earlier one.
            foreach (var field in GetAllFields())
            {
                // Find all formfields of type DyanmicFormCheckboxTextView and store the last visited/edited fields confirmation message (content)
                // So that if the same confirmation message is needed to display to user elsewhere, it can used already saved message
                if (field.GetType().Equals(typeof(DynamicFormCheckboxTextViewModel)) && !string.IsNullOrEmpty(((DynamicFormCheckboxTextViewModel)field).Content))
                {
                    DynamicFormCheckboxTextViewModel cField = (DynamicFormCheckboxTextViewModel)field;

                    // The exact type check above excludes subclasses. Order versus booking and
                    // email versus SMS pick one of the four builders.
                    if (cField.IsOrderConfirmation)
                    {
                        if (cField.IsEmail && _cmpg.ShowOrderConfirmationMessage)
                        {
                            OrderConfirmationEmail.InitializeTemplate(cField.Content);
                        }
                        else if (!cField.IsEmail && _cmpg.ShowSmsOrderConfirmationMessage)
                        {
                            OrderConfirmationSms.InitializeTemplate(cField.Content);
                        }
                    }
                    else if (cField.IsEmail && _cmpg.ShowBookingConfirmationMessage)
                    {
                        BookingConfirmationEmail.InitializeTemplate(cField.Content);
                    }
                    else if (!cField.IsEmail && _cmpg.ShowSmsBookingConfirmationMessage)
                    {
                        BookingConfirmationSms.InitializeTemplate(cField.Content);
                    }
                }
            }
        }
        /// <summary>
        /// Update confirmation message according to form fields
        /// </summary>
        protected void UpdateConfirmationData()
        {
            // Regenerates the message of every checkbox-text field marked ShowConfirmation, using
            // the builder for its kind, and only when the campaign shows that kind of message.
            List<DynamicFormViewModel> allFields = GetAllFields();

            foreach (DynamicFormViewModel field in allFields)
            {
                // Only fields whose exact type is DynamicFormCheckboxTextViewModel take part.
                if (field.GetType().Equals(typeof(DynamicFormCheckboxTextViewModel)) && ((DynamicFormCheckboxTextViewModel)field).ShowConfirmation)
                {
                    DynamicFormCheckboxTextViewModel confirmationField = (DynamicFormCheckboxTextViewModel)field;

                    if (confirmationField.IsOrderConfirmation)
                    {
                        if (confirmationField.IsEmail && _cmpg.ShowOrderConfirmationMessage)
                        {
                            HandleConfirmation(confirmationField, OrderConfirmationEmail, allFields, ConfirmationType.OrderEmail);
                        }
                        else if (!confirmationField.IsEmail && _cmpg.ShowSmsOrderConfirmationMessage)
                        {
                            HandleConfirmation(confirmationField, OrderConfirmationSms, allFields, ConfirmationType.OrderSms);
                        }
                    }
                    else if (confirmationField.IsEmail && _cmpg.ShowBookingConfirmationMessage)
                    {
                        HandleConfirmation(confirmationField, BookingConfirmationEmail, allFields, ConfirmationType.BookingEmail);
                    }
                    else if (!confirmationField.IsEmail && _cmpg.ShowSmsBookingConfirmationMessage)
                    {
                        HandleConfirmation(confirmationField, BookingConfirmationSms, allFields, ConfirmationType.BookingSms);
                    }
                }
            }
        }
        private List<DynamicFormViewModel> GetAllFields()
        {
            // Union removes duplicates by the default equality. The order is contact, sale,
            // template and extra fields, with the two booking dates appended last. The backing
            // fields are read directly, so none of them may be null.
            List<DynamicFormViewModel> allFields = contactFields.Union(saleFields).ToList();
            allFields = allFields.Union(bookingTemplateFields).ToList();
            allFields = allFields.Union(bookingExtraFields).ToList();

            // Without a booking view model, the date fields are simply left out.
            if (this.AllBookings != null)
            {
                allFields.Add(this.AllBookings.StartDate);
                allFields.Add(this.AllBookings.EndDate);
            }
            return allFields;
        }

        private void HandleConfirmation(DynamicFormCheckboxTextViewModel confirmationField, ConfirmationBuilder builder, List<DynamicFormViewModel> allFields, ConfirmationType type)
        {
            // When the message is not user-editable, or the builder is not in edit mode, the
            // content is regenerated from all fields plus the product or resource JSON matching
            // the confirmation type.
            if (!confirmationField.ModifyEnabled || !builder.IsEditActive)
            {
                string resourcesJson = "";
                if (type == ConfirmationType.OrderEmail || type == ConfirmationType.OrderSms)
                {
                    resourcesJson = GetProductsJsonForConfirmation();
                }
                else if (type == ConfirmationType.BookingEmail || type == ConfirmationType.BookingSms)
                {
                    resourcesJson = GetResourcesForConfirmation();
                }

                confirmationField.Content = builder.GetConfirmation(allFields, resourcesJson, confirmationField.ModifyEnabled, confirmationField.Content);
            }
            /* Use template editor if it is available */
            else
            {
                // In edit mode the content is left as the user wrote it, unless a template reset
                // was requested.
                if (confirmationField.ResetTemplateActivated)
                {
                    // Dispatcher.Invoke runs the dialog on the UI thread and waits for it. Only a
                    // true answer resets the template and reloads the content.
                    App.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        object res = _service.OpenAsDialog(ZENTATROWindow.ResetTemplateConfirmationPopup);
                        if (res != null && (bool)res)
                        {
                            builder.ResetTemplateToOriginal();
                            confirmationField.Content = builder.GetConfirmationTemplate();
                        }
                    }));

                    // The reset request is cleared whatever the answer was, so the dialog appears
                    // once per request.
                    confirmationField.ResetTemplateActivated = false;
                }
            }
        }

        private void ParseExternalFields(JObject infoJson)
        {
            // Reads only the "fields" object; missing info or a missing key leaves ExternalFields
            // unchanged.
            if (infoJson == null || infoJson["fields"] == null) { return; }

            List<HistoryInfoRow> fields = new List<HistoryInfoRow>();

            // Top-level rows start at depth 0, so they have no indentation.
            int depth = 0;
            try
            {
                foreach (var prop in infoJson["fields"])
                {
                    var jProperty = prop as JProperty;

                    CheckRow(fields, jProperty, depth, false, (int)RowMargins.BaseVertical, (int)RowMargins.BaseVertical);
                }
            }
            catch (Exception ex)
            {
                Log.Instance.WriteLog("Failed to parse external info");
                Log.Instance.logException(ex);
            }

            // Assigned after the catch, so rows parsed before an error are still shown.
            this.ExternalFields = fields;

        }

        private void ParseBookingHistory(JObject infoJson)
        {
            // Each booking entry is deserialized on its own and gets its detail rows appended; a
            // failing entry is logged and skipped while the rest continue.
            if (infoJson != null && infoJson["bookings"] != null)
            {
                foreach (var booking in infoJson["bookings"])
                {
                    try
                    {
                        // The history object is built from the entry's JSON text, and the rows
                        // from "more_info" or "values" are added to it afterwards.
                        BookingHistory bookingHistory = JsonConvert.DeserializeObject<BookingHistory>(booking.ToString());

                        List<HistoryInfoRow> bookingValues = ParseExternalValues(booking);

                        if (bookingValues != null)
                        {
                            foreach (HistoryInfoRow infoRow in bookingValues)
                            {
                                bookingHistory.AppendInfoRow(infoRow);
                            }
                        }

                        this.BookingHistories.Add(bookingHistory);
                    }
                    catch
                    {
                        Log.Instance.WriteLog("Failed to parse BookingHistoryData");
                    }
                }
            }
        }

        private void ParseExternalOrderHistory(JObject infoJson)
        {
            if (infoJson != null)
            {
                // "info" takes precedence: when both keys exist, "orders" is ignored.
                JToken orders = infoJson["info"] != null ? infoJson["info"] : infoJson["orders"];

                if (orders != null)
                {
                    foreach (var orderData in orders)
                    {
                        try
                        {
                            ExternalOrderHistory orderHistory = JsonConvert.DeserializeObject<ExternalOrderHistory>(orderData.ToString());

                            var values = ParseExternalValues(orderData);

                            if (values != null)
                            {
                                foreach (var infoRow in values)
                                {
                                    orderHistory.AppendInfoRow(infoRow);
                                }
                            }

                            this.ExternalOrdedHistories.Add(orderHistory);
                        }
                        catch
                        {
                            Log.Instance.WriteLog("Failed to parse OrderHistoryData");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds only the first external note; initNotes calls this when the task has no notes of
        /// its own.
        /// </summary>
        private void ParseFirstExternalNote()
        {
            if (!string.IsNullOrEmpty(_task.Contact.ExternalInfo))
            {
                JObject infoJson = null;

                try
                {
                    infoJson = JObject.Parse(_task.Contact.ExternalInfo.ToString());
                }
                catch (System.Exception)
                {

                }

                ParseExternalNotes(infoJson, true);
            }
        }

        /// <summary>
        /// Removes the single external note that ParseFirstExternalNote may have added. For
        /// example, initNotes adds one external note because the task has no notes, then
        /// ParseExternalNotes removes it and appends the full external list, so that note is not
        /// shown twice.
        /// </summary>
        private void RemoveExternalNote()
        {
            if (ContactNotes != null && ContactNotes.Count == 1)
            {
                INote first = ContactNotes.First();

                if (first.NoteType == NoteType.External)
                {
                    ContactNotes.Remove(first);
                }
            }
        }

        /// <summary>
        /// Appends external notes from the "notes" array, or only the first one when firstOnly is
        /// set; null items are skipped.
        /// </summary>
        public void ParseExternalNotes(JObject infoJson, bool firstOnly = false)
        {
            if (infoJson != null && infoJson["notes"] != null)
            {
                // Runs before appending, so the full list replaces a lone external placeholder.
                RemoveExternalNote();

                foreach (var item in infoJson["notes"])
                {
                    if (item != null)
                    {
                        ExternalNote extNote = new ExternalNote(item);
                        List<HistoryInfoRow> infoRows = ParseExternalValues(item);

                        if (infoRows != null)
                        {
                            foreach (HistoryInfoRow infoRow in infoRows)
                            {
                                extNote.AppendInfoRow(infoRow);
                            }
                        }

                        this.ContactNotes.Add(extNote);

                        // Stops after the first non-null note.
                        if (firstOnly)
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Turns an entry's "more_info", or else its "values", into rows starting at depth 1, which
        /// gives a left indentation of 18. A missing key yields an empty list, never null.
        /// </summary>
        private List<HistoryInfoRow> ParseExternalValues(JToken infoRow)
        {
            List<HistoryInfoRow> values = new List<HistoryInfoRow>();

            JToken moreInfo;
            int depth = 1;

            // "more_info" takes precedence when both keys exist.
            moreInfo = infoRow["more_info"] != null ? infoRow["more_info"] : infoRow["values"];

            if (moreInfo != null)
            {
                try
                {
                    foreach (var item in moreInfo)
                    {
                        var jProperty = item as JProperty;

                        CheckRow(values, jProperty, depth, false, (int)RowMargins.BaseVertical, (int)RowMargins.BaseVertical);
                    }
                }
                catch (Exception ex)
                {
                    Log.Instance.WriteLog("Failed to parse external info");
                    Log.Instance.logException(ex);
                }
            }

            return values;
        }

        /// <summary>
        /// Adds rows for one property, recursing into arrays. A scalar gives one row with its name
        /// and text, margins {0, top, 0, bottom} and an offset of 18 × depth. An array gives a
        /// header row and then rows for the properties of each object inside it. Only JProperty
        /// children produce rows, so scalar or nested-array elements add nothing.
        /// </summary>
        private void CheckRow(List<HistoryInfoRow> rows, JProperty prop, int depth, bool isEven, int topMargin = 1, int bottomMargin = 1)
        {
            if (prop != null)
            {
                bool newGroup = false;

                // Array header row: its value is empty and it uses normal vertical margins.
                if (prop.Value is JArray)
                {
                    rows.Add(new HistoryInfoRow(prop.Name, "", isEven, new int[] { 0, (int)RowMargins.BaseVertical, 0, (int)RowMargins.BaseVertical },
                        new int[] { ((int)RowMargins.BaseLeft) * depth, 0, 10, 0 }));
                    // Children sit one level deeper, so they are indented 18 more than the header.
                    depth++;
                    int maxIndex = -1;
                    int i = 0;
                    // Make top lvl items in different colors

                    if (depth < 3)
                    {
                        // For arrays at depth 0 or 1, items alternate colour, starting with odd,
                        // because the flag is toggled before each item, and each item starts a new
                        // group.
                        isEven = true;
                        newGroup = true;
                    }

                    foreach (var childProps in prop.Value)
                    {
                        // Each array element is enumerated for its child tokens; for an object
                        // these are its properties.
                        var child = childProps as IEnumerable<JToken>;
                        /* Even/Odd modification */
                        if (depth < 3)
                        {
                            isEven = !isEven;
                            newGroup = true;
                        }

                        // i counts children across the item and is reset to 0 after the last
                        // child, so each item starts its count again.
                        maxIndex = child.Count() - 1;
                        foreach (var subProps in child)
                        {

                            // Trace for [{"a":1,"b":2},{"a":3}] at depth 0: a gets top 3 and
                            // bottom 1, b gets top 1 and bottom 3; the second item's a gets top 3
                            // and bottom 3 and the opposite colour.
                            if (i == maxIndex)
                            {
                                bottomMargin = (int)RowMargins.ItemGroup;
                                i = -1; // 0 is set on end of loop
                            }
                            else
                            {
                                bottomMargin = (int)RowMargins.BaseVertical;
                            }

                            // Only the first child of a new group gets the wider top margin;
                            // deeper arrays (depth 3 or more) never start new groups.
                            topMargin = newGroup ? (int)RowMargins.ItemGroup : (int)RowMargins.BaseVertical;


                            newGroup = false;

                            var subJProperty = subProps as JProperty;

                            CheckRow(rows, subJProperty, depth, isEven, topMargin, bottomMargin);
                            i++;
                        }
                    }
                }
                else
                {
                    // The value row carries the current colour flag and margins computed by the
                    // caller.
                    rows.Add(new HistoryInfoRow(prop.Name, prop.Value.ToString(), isEven, new int[] { 0, topMargin, 0, bottomMargin },
                    new int[] { ((int)RowMargins.BaseLeft) * depth, 0, 10, 0 }));
                }
            }
        }

        /// <summary>
        /// Searches phonenumbers from from pre defined fields in contact model
        /// </summary>
        protected string FindPhonenumberFromContact(Contact contact)
        {
            // Returns the first non-empty contact column in the order of the phone list, or an
            // empty string when none has a value; despite the variable name, it is not limited to
            // GSM columns.
            string gsm = string.Empty;
            /* INFO! , match phone numbers with existing contact fields (phone/gsm/etc) instead of task contact fields */
            foreach (var pField in _phoneFieldNames)
            {
                // Contact properties are matched by the Pascal case of the name. For example
                // "contact_1_phone" finds a property named Contact1Phone.
                PropertyInfo prop = contact.GetType().GetProperty(Utils.ToPascalCase(pField), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.IgnoreCase);

                // Names with no matching property are skipped.
                if (prop != null)
                {
                    object fieldValue = prop.GetValue(contact, null);
                    if (fieldValue != null && !string.IsNullOrEmpty(fieldValue.ToString()))
                    {
                        gsm = fieldValue.ToString();
                        break;
                    }
                }

            }

            return gsm;
        }

        /// <summary>
        /// Rebuilds ContactNotes from the task's notes unless the campaign hides them;
        /// ignoreHideNotes or a null campaign shows them anyway. Each note's JSON comment is turned
        /// into localized text by type. A note whose parsing throws is logged and replaced by an
        /// error note, so one bad note does not stop the rest.
        /// </summary>
        protected void initNotes(bool ignoreHideNotes = false)
        {
            ContactNotes.Clear();

            if (_task != null && _task.Notes != null)
            {
                // When notes are hidden, the list stays empty and no external note is loaded
                // either.
                if (ignoreHideNotes || Campaign == null || !Campaign.HideContactNotes)
                {
                    foreach (var note in _task.Notes)
                    {
                        try
                        {
                            // A note without a creator shows the deleted-user text instead of a
                            // name.
                            string creator = !note.HasCreator ? _service.Lang("lng_userdeleted") : note.NoteCreator;

                            switch (note.NoteType)
                            {
                                case NoteType.Contact:
                                    {
                                        CallNote callNote = new CallNote(note.NoteComment, note.NoteDate, note.NoteCreator);
                                        // Invalid JSON throws into the catch below, which adds the
                                        // error note in its place.
                                        var jDescription = JObject.Parse(note.NoteComment);
                                        if (jDescription != null)
                                        {
                                            // "update" marks an edit note. Otherwise a non-empty
                                            // "comment" adds the comment text, and a missing
                                            // "comment" or "outcome" key ends in the catch.
                                            if (jDescription["update"] != null) // check if new update format
                                            {
                                                callNote.NoteComment = string.Format(_service.Lang("lng_modifiedcontactwithresult"), creator, jDescription["outcome"].ToString());
                                            }
                                            else if (!string.IsNullOrEmpty(jDescription["comment"].ToString()))
                                            {
                                                callNote.NoteComment = string.Format(_service.Lang("lng_contactedwithresultandcomment"), creator, jDescription["outcome"].ToString(), jDescription["comment"].ToString());
                                            }
                                            else
                                            {
                                                callNote.NoteComment = string.Format(_service.Lang("lng_contactedwithresult"), creator, jDescription["outcome"].ToString());
                                            }
                                        }

                                        ContactNotes.Add(callNote);
                                    }
                                    break;
                                case NoteType.Redial:
                                    {
                                        // The text starts as "event not available" and is replaced
                                        // only when "dial_after" is present; that value is parsed
                                        // from the database date format.
                                        RedialNote callNote = new RedialNote(note.NoteComment, note.NoteDate, note.NoteCreator);
                                        var jDescription = JObject.Parse(note.NoteComment);
                                        callNote.NoteComment = _service.Lang("lng_eventisnotavailable");
                                        // The same three cases as contact notes apply: an update,
                                        // a call with a comment, or a call without one.
                                        if (jDescription != null && jDescription["dial_after"] != null)
                                        {
                                            DateTime dialAfter = Utils.MySQLToDateTime(jDescription["dial_after"].ToString());

                                            if (jDescription["update"] != null) // check if new update format
                                            {
                                                callNote.NoteComment = string.Format(_service.Lang("lng_modifiedwithcallrequest"), creator, dialAfter.ToLocalizedDateTimeString());
                                            }
                                            else if (!string.IsNullOrEmpty(jDescription["comment"].ToString()))
                                            {
                                                callNote.NoteComment = string.Format(_service.Lang("lng_contactedwithcallrequestandcomment"), creator, dialAfter.ToLocalizedDateTimeString(), jDescription["comment"].ToString());
                                            }
                                            else
                                            {
                                                callNote.NoteComment = string.Format(_service.Lang("lng_contactedwithcallrequest"), creator, dialAfter.ToLocalizedDateTimeString());
                                            }
                                        }

                                        ContactNotes.Add(callNote);
                                    }
                                    break;
                                case NoteType.Offer:
                                    {
                                        // Built like a redial note, but with the offer texts.
                                        OfferNote callNote = new OfferNote(note.NoteComment, note.NoteDate, note.NoteCreator);

                                        var jDescription = JObject.Parse(note.NoteComment);
                                        callNote.NoteComment = _service.Lang("lng_eventisnotavailable");
                                        if (jDescription != null && jDescription["dial_after"] != null)
                                        {
                                            DateTime dialAfter = Utils.MySQLToDateTime(jDescription["dial_after"].ToString());

                                            if (jDescription["update"] != null) // check if new update format
                                            {
                                                callNote.NoteComment = string.Format(_service.Lang("lng_modifiedwithoffer"), creator, dialAfter.ToLocalizedDateTimeString());
                                            }
                                            else if (!string.IsNullOrEmpty(jDescription["comment"].ToString()))
                                            {
                                                callNote.NoteComment = string.Format(_service.Lang("lng_contactedwithofferandcomment"), creator, dialAfter.ToLocalizedDateTimeString(), jDescription["comment"].ToString());
                                            }
                                            else
                                            {
                                                callNote.NoteComment = string.Format(_service.Lang("lng_contactedwithoffer"), creator, dialAfter.ToLocalizedDateTimeString());
                                            }
                                        }

                                        ContactNotes.Add(callNote);
                                    }

                                    break;
                                case NoteType.Other:
                                    {
                                        // Other notes set FullComment directly, with no JSON
                                        // parsing.
                                        EventNote callNote = new EventNote(note.NoteComment, note.NoteDate, note.NoteCreator);

                                        callNote.FullComment = string.Format(_service.Lang("lng_notecreatorcommented"), creator, note.NoteComment);

                                        ContactNotes.Add(callNote);
                                    }
                                    break;
                                case NoteType.Sms: /* This note type is added only localy */
                                    {
                                        // A missing "message" or "phone" is shown as empty text.
                                        SmsNote callNote = new SmsNote(note.NoteComment, note.NoteDate, note.NoteCreator);

                                        var jDescription = JObject.Parse(note.NoteComment);
                                        callNote.FullComment = _service.Lang("lng_eventisnotavailable");
                                        if (jDescription != null)
                                        {
                                            string message = jDescription["message"] != null ? jDescription["message"].ToString() : string.Empty;
                                            string phone = jDescription["phone"] != null ? jDescription["phone"].ToString() : string.Empty;
                                            callNote.FullComment = string.Format(_service.Lang("lng_smsnote"), creator, message, phone);
                                        }
                                        ContactNotes.Add(callNote);
                                    }
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            // The error note is dated now and has no creator.
                            Log.Instance.logException(ex);
                            ContactNotes.Add(new Note(_service.Lang("lng_exceptionreadingnote"), DateTime.Now, ""));
                        }
                    }

                    /* Try to load external comments from the contact's external info json */
                    if (contactNotes.Count == 0)
                    {
                        // Falls back to the contact's first external note only when nothing at all
                        // was added from the task's notes.
                        ParseFirstExternalNote();
                    }
                }
            }
        }

        /// <summary>
        /// Broadcasts only; the listener of this message does the dialing.
        /// </summary>
        protected void RequestedCall()
        {
            this.Mediator.NotifyColleagues("Käyttäjä painanut kontaktilistan 'soita'-painiketta.", this);
        }

        /// <summary>
        /// Same as RequestedCall, but the message text marks the redial list as the source.
        /// </summary>
        protected void RequestedCallFromRedial()
        {
            this.Mediator.NotifyColleagues("Käyttäjä painanut kontaktilistan 'soita'-painiketta soittopyyntö-listasta.", this);
        }

        /// <summary>
        /// Opens nothing itself; it only broadcasts when a task exists.
        /// </summary>
        public void ViewTask()
        {
            if (Task != null)
            {
                this.Mediator.NotifyColleagues("Käyttäjä painanut kontaktilistan suurennuslasista.", this);
            }
        }

        public void ViewTaskFromRedial()
        {
            if (Task != null)
            {
                this.Mediator.NotifyColleagues("Käyttäjä painanut kontaktilistan suurennuslasista soittopyyntö-listasta.", this);
            }
        }

        /// <summary>
        /// Adds a local SMS note at the top of both the task notes and the visible list and
        /// broadcasts it; nothing is sent to the server. The contact must already be saved, with an
        /// Id above 0.
        /// </summary>
        public void AddSmsNote(SmsMessageContent smsMessage)
        {
            if(_task.Contact.Id <= 0)
            {
                return;
            }

            if (Task.Notes == null || ContactNotes == null)
            {
                Log.Instance.WriteLog("Failed to add sms messages, Notes are not initialized");
                return;
            }

            DateTime noteDate = DateTime.Now;

            string userName = ((User)ApplicationActivity.Instance.Worker).Name;

            // The constructor receives the typed note text, but the comment is immediately
            // replaced with the localized SMS text, and NewNote is not cleared.
            var note = new SmsNote(_newNote, noteDate, userName);

            note.NoteComment = string.Format(_service.Lang("lng_smsnote"), userName, smsMessage.Message, smsMessage.Phone);

            // Inserting at 0 in both lists keeps Task.Notes and ContactNotes in the same order,
            // with the new note treated as the latest.
            Task.Notes.Insert(0, note);
            ContactNotes.Insert(0, note);

            Mediator.NotifyColleagues<Task>("Uusi note lisätty asiakkaalle.", Task);
        }

        /// <summary>
        /// Méthod Save of a new note
        /// </summary>
        public void SaveNote()
        {

            // Whitespace-only input clears the text box and sends nothing, while a contact Id of 0
            // or less sends nothing and keeps the text.
            if (string.IsNullOrEmpty(_newNote))
            {
                return;
            }

            // The trimmed copy is used only for the emptiness check; the original text is what
            // gets sent and stored.
            string newcomment = _newNote.Replace("\r\n", "");
            newcomment = _newNote.Trim();
            if (string.IsNullOrEmpty(newcomment))
            {
                NewNote = newcomment;
                return;
            }

            // Notes are saved only for a contact that exists on the server.
            if (_task.Contact.Id <= 0)
            {
                return;
            }

            DateTime noteDate = DateTime.Now;

            // The note goes to the server together with the campaign id before it is added
            // locally.
            App.API.AddNoteForContact(_task.Contact.Id, _newNote, noteDate, this.Campaign.Id);

            // Also sent to the external client when the worker has an access token, the contact
            // has an external id and the campaign has an external service.
            if (!string.IsNullOrEmpty(((User)ApplicationActivity.Instance.Worker).AccessToken) && !string.IsNullOrEmpty(_task.Contact.ExternalId) && this.Campaign.HasExternalService)
            {
                try
                {
                    // The external id is parsed as an int; a non-numeric id throws, is logged, and
                    // the local note is still added.
                    App.API.AddNoteForVektoriClient(int.Parse(_task.Contact.ExternalId), this._newNote);
                }

                catch (Exception ex)
                {
                    Log.Instance.WriteLog("Failed to send note to Vektori");
                    Log.Instance.logException(ex);
                }

            }

            // The local note is credited to the current worker's name.
            EventNote note = new EventNote(_newNote, noteDate, ((User)ApplicationActivity.Instance.Worker).Name);

            note.FullComment = string.Format(_service.Lang("lng_notecreatorcommented"), ((User)ApplicationActivity.Instance.Worker).Name, _newNote);

            // New notes go to index 0 of both lists, which the LastEvent properties treat as the
            // newest.
            Task.Notes.Insert(0, note);
            ContactNotes.Insert(0, note);
            NewNote = string.Empty;

            Mediator.NotifyColleagues<Task>("Uusi note lisätty asiakkaalle.", Task);
        }

        /// <summary>
        /// Finds the first contact field whose campaign definition maps to "contact:{field}"
        /// through its Value or SelectedValue, and sets it. Plain fields get the value; selects
        /// with hasId look the value up as an item id and take that item's name and id. When
        /// nothing matches, or the id is unknown, nothing changes.
        /// </summary>
        public void AssignContactFieldValue(string field, string value, bool hasId = false)
        {
            int indexFieldValue = -1;
            int dynamicFormIndex = 0;
            // The loop position equals the index in ContactFields, so the match can be indexed
            // directly.
            foreach (var formField in ContactFields)
            {
                var fieldDefault = Utils.GetFieldByName(formField.Name, _cmpg.ContactFields);
                if (fieldDefault != null && fieldDefault.Value == string.Format("contact:{0}", field))
                {
                    indexFieldValue = dynamicFormIndex;
                    break;
                }
                else if(fieldDefault != null && fieldDefault.SelectedValue == string.Format("contact:{0}", field))
                {
                    indexFieldValue = dynamicFormIndex;
                    break;
                }

                dynamicFormIndex++;
            }

            // -1 means no contact field maps to this column.
            if (indexFieldValue != -1)
            {
                if (ContactFields[indexFieldValue].Type != FieldType.Select)
                {
                    ContactFields[indexFieldValue].Value = value;
                }
                else
                {
                    // For id lookups the name is shown and the id kept, so both stay consistent
                    // with the select's items.
                    if (hasId)
                    {
                        SelectableItem selectVariable = ContactFields[indexFieldValue].GetSelectableItemById(value);
                        if (selectVariable != null)
                        {
                            ContactFields[indexFieldValue].SelectedValue = selectVariable.Name;
                            ContactFields[indexFieldValue].SelectedId = selectVariable.Id;
                        }
                    }
                    else
                    {
                        ContactFields[indexFieldValue].SelectedValue = value;
                    }
                }
            }
        }

        /// <summary>
        /// Lists each non-empty contact number in a fixed order, with its column name and a display
        /// label. The column name is what getContactJson uses to blank removed numbers. The same
        /// number in two columns appears twice. Without a task or contact, the list is empty.
        /// </summary>
        protected ObservableCollection<ContactPhone> getAvailablePhoneNumbers()
        {
            ObservableCollection<ContactPhone> available = new ObservableCollection<ContactPhone>();

            if (_task == null || _task.Contact == null) { return available; }

            // The URL number comes first, before the columns in the shared phone list.
            if (!string.IsNullOrEmpty(_task.Contact.UrlPhonenumber))
            {
                available.Add(new ContactPhone(_task.Contact.UrlPhonenumber, "url_phonenumber", "Aktiivinen puhelinnumero"));
            }
            if (!string.IsNullOrEmpty(_task.Contact.MarketingManagerPhone))
            {
                available.Add(new ContactPhone(_task.Contact.MarketingManagerPhone, "marketing_manager_phone", "Markkinointipäällikkö"));
            }
            if (!string.IsNullOrEmpty(_task.Contact.Phone))
            {
                available.Add(new ContactPhone(_task.Contact.Phone, "phone", "Puhelin"));
            }
            if (!string.IsNullOrEmpty(_task.Contact.Phone2))
            {
                available.Add(new ContactPhone(_task.Contact.Phone2, "phone2", "Puhelin 2"));
            }
            if (!string.IsNullOrEmpty(_task.Contact.Gsm))
            {
                available.Add(new ContactPhone(_task.Contact.Gsm, "gsm", "GSM"));
            }
            if (!string.IsNullOrEmpty(_task.Contact.Gsm2))
            {
                available.Add(new ContactPhone(_task.Contact.Gsm2, "gsm2", "GSM 2"));
            }
            if (!string.IsNullOrEmpty(_task.Contact.Contact1Phone))
            {
                available.Add(new ContactPhone(_task.Contact.Contact1Phone, "contact_1_phone", "1. Yhteyshenkilö"));
            }
            if (!string.IsNullOrEmpty(_task.Contact.Contact2Phone))
            {
                available.Add(new ContactPhone(_task.Contact.Contact2Phone, "contact_2_phone", "2. Yhteyshenkilö"));
            }
            if (!string.IsNullOrEmpty(_task.Contact.Contact3Phone))
            {
                available.Add(new ContactPhone(_task.Contact.Contact3Phone, "contact_3_phone", "3. Yhteyshenkilö"));
            }
            if (!string.IsNullOrEmpty(_task.Contact.Contact4Phone))
            {
                available.Add(new ContactPhone(_task.Contact.Contact4Phone, "contact_4_phone", "4. Yhteyshenkilö"));
            }

            // A new collection every time, so callers must assign it to AvailablePhoneNumbers for
            // bindings to see it.
            return available;
        }

        /** 
         * Send order confirmation always to the contact's email address if available
        */
        private void updateOrderConfirmationEmail()
        {
            // Uses the email currently in the contact form, not the saved contact value; if
            // several fields map to "contact:email", the last one wins.
            string contactEmail = "";
            foreach (DynamicFormViewModel f in this.contactFields)
            {
                Field field = Utils.GetFieldByName(f.Name, this._cmpg.ContactFields);
                if (field != null && field.Value != null && field.Value.Equals("contact:email"))
                {
                    contactEmail = f.Value;
                }
            }
            // Every checkbox-text sale field whose Value is empty gets that address, while fields
            // already holding a value keep it.
            foreach (DynamicFormViewModel f in this.saleFields)
            {
                if (f is DynamicFormCheckboxTextViewModel && string.IsNullOrEmpty(f.Value))
                {
                    f.Value = contactEmail;
                }
            }
        }

        #endregion
    }

}
