/*
 * Holds one campaign's settings as read from JSON and caches it as a row in the campaigns table,
 * keyed by id and API key, with the whole object serialized into the json column. Most switches
 * arrive as strings and are exposed as booleans that are true only for "1". Update removes the old
 * row and inserts a new one. Before the delete, RemoveFromCache copies the task update time,
 * chosen list columns and sort column from the old row into any of those that are empty here, so
 * those choices survive a refresh. The load helpers read single keys back out of that stored json.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using ZENTATRO.HitCall.Database;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZENTATRO.HitCall.Data
{
    public partial class Campaign : ICacheable
    {
        /// <summary>
        /// Public fields and properties without JsonProperty are serialized under their member
        /// names, so the stored json has keys such as "Id", "TaskListColumns" and
        /// "RedialListColumns".
        /// </summary>
        public int Id;
        public string Name { get; set; }
        public string Description;

        /// <summary>
        /// Newtonsoft reads and writes private fields marked JsonProperty, so these flags survive
        /// the round trip through the json column under their snake_case names.
        /// </summary>
        [JsonProperty("hide_contact_notes")]
        private string _hideContactNotes; 
        /// <summary>
        /// True only for the exact string "1"; null, empty, "0" or "true" all give false. The flag
        /// properties below follow the same rule.
        /// </summary>
        public bool HideContactNotes { get { return string.IsNullOrEmpty(_hideContactNotes) ? false : _hideContactNotes.Equals("1"); } }

        [JsonProperty("show_call_list_names")]
        private string _showCallListNames;
        public bool ShowCallListNames { get { return string.IsNullOrEmpty(_showCallListNames) ? false : _showCallListNames.Equals("1"); } }

        [JsonProperty("is_open")]
        private string _isOpen;
        public bool IsOpen { get { return string.IsNullOrEmpty(_isOpen) ? false : _isOpen.Equals("1"); } }

        /// <summary>
        /// Plain integers set only by deserialization; a missing key leaves them 0.
        /// </summary>
        [JsonProperty("reserve_start_range")]
        private int _reserveStartRange;
        public int ReserveStartRange { get { return _reserveStartRange; } }

        [JsonProperty("reserve_end_range")]
        private int _reserveEndRange;
        public int ReserveEndRange { get { return _reserveEndRange; } }

        [JsonProperty("record_call")]
        private string _recordCall;
        public bool RecordCall { get { return string.IsNullOrEmpty(_recordCall) ? false : _recordCall.Equals("1"); } }

        [JsonProperty("record_closure")]
        private string _recordClosure;
        public bool RecordClosure { get { return string.IsNullOrEmpty(_recordClosure) ? false : _recordClosure.Equals("1"); } }

        [JsonProperty("enable_manual_sms")]
        private string _smsManualActivated;
        public bool SmsManualActivated { get { return string.IsNullOrEmpty(_smsManualActivated) ? false : _smsManualActivated.Equals("1"); } }

        [JsonProperty("active_bookings")]
        private string _bookingsActive;
        public bool BookingsActive { get { return string.IsNullOrEmpty(_bookingsActive) ? false : _bookingsActive.Equals("1"); } }

        [JsonProperty("active_orders")]
        private string _ordersActive;
        /// <summary>
        /// The only flag with a setter: it writes "1" or "0", so after any set IsOrdersActiveSet is
        /// true and the value is serialized with the object.
        /// </summary>
        public bool OrdersActive
        {
            get
            {
                return string.IsNullOrEmpty(_ordersActive) ? false : _ordersActive.Equals("1");
            }
            set
            {
                _ordersActive = value ? "1" : "0";
            }
        }

        /// <summary>
        /// Tells a flag the server never sent (null) apart from one sent as anything, including "0"
        /// or empty, cases in which OrdersActive returns false alike.
        /// </summary>
        public bool IsOrdersActiveSet()
        {
            return _ordersActive != null;
        }

        /// <summary>
        /// Stays 0 when the key is absent.
        /// </summary>
        [JsonProperty("default_booking_length")]
        private int _defaultBookingLength;
        public int DefaultBookingLength { get { return _defaultBookingLength; } }

        [JsonProperty("blocklists_enabled")]
        private string _blocklistEnabled;
        public bool BlocklistEnabled { get { return string.IsNullOrEmpty(_blocklistEnabled) ? false : _blocklistEnabled.Equals("1"); } }

        /// <summary>
        /// These arrays stay null when their key is missing from the JSON, so code that loops over
        /// them, such as GetContactsCallList, needs them present.
        /// </summary>
        [JsonProperty("call_lists")]
        public CallList[] CallLists;
        [JsonProperty("user_groups")]
        public UserGroup[] UserGroups;

        public Field[] Fields;
        [JsonProperty("contact_fields")]
        public Field[] ContactFields { get; set; }
        [JsonProperty("booking_fields")]
        public Field[] BookingFields { get; set; }

        [JsonProperty("attachments")]
        public CampaignAttachment[] attachments;

        [JsonProperty("order_confirmation_enabled")]
        private string _orderConfirmationEnabled;
        /// <summary>
        /// Same rule as the flags above, written the other way round: null, empty and anything but
        /// "1" give false.
        /// </summary>
        public bool OrderConfirmationEnabled { get { return _orderConfirmationEnabled == null || !_orderConfirmationEnabled.Equals("1") ? false : true; } }

        [JsonProperty("order_confirmation_required")]
        private string _orderConfirmationRequired;
        public bool OrderConfirmationRequired { get { return _orderConfirmationRequired == null || !_orderConfirmationRequired.Equals("1") ? false : true; } }

        /// <summary>
        /// Message texts are public fields kept as sent, null when absent.
        /// </summary>
        [JsonProperty("order_confirmation_message")]
        public string OrderConfirmationMessage;

        [JsonProperty("show_order_confirmation_message")]
        private string _showOrderConfirmationMessage;
        public bool ShowOrderConfirmationMessage { get { return _showOrderConfirmationMessage == null || !_showOrderConfirmationMessage.Equals("1") ? false : true; } }

        [JsonProperty("edit_order_confirmation_message")]
        private string _editOrderConfirmationMessage;
        public bool EditOrderConfirmationMessage { get { return _editOrderConfirmationMessage == null || !_editOrderConfirmationMessage.Equals("1") ? false : true; } }

        [JsonProperty("booking_confirmation_enabled")]
        private string _bookingConfirmationEnabled;
        public bool BookingConfirmationEnabled { get { return _bookingConfirmationEnabled == null || !_bookingConfirmationEnabled.Equals("1") ? false : true; } }

        [JsonProperty("booking_confirmation_required")]
        private string _bookingConfirmationRequired;
        public bool BookingConfirmationRequired { get { return _bookingConfirmationRequired == null || !_bookingConfirmationRequired.Equals("1") ? false : true; } }

        [JsonProperty("booking_confirmation_message")]
        public string BookingConfirmationMessage;

        [JsonProperty("show_booking_confirmation_message")]
        private string _showBookingConfirmationMessage;
        public bool ShowBookingConfirmationMessage { get { return _showBookingConfirmationMessage == null || !_showBookingConfirmationMessage.Equals("1") ? false : true; } }

        [JsonProperty("edit_booking_confirmation_message")]
        private string _editBookingConfirmationMessage;
        public bool EditBookingConfirmationMessage { get { return _editBookingConfirmationMessage == null || !_editBookingConfirmationMessage.Equals("1") ? false : true; } }

        [JsonProperty("sms_order_confirmation_enabled")]
        private string _smsConfirmationEnabled;
        public bool SmsConfirmationEnabled { get { return string.IsNullOrEmpty(_smsConfirmationEnabled) ? false : _smsConfirmationEnabled.Equals("1"); } }

        [JsonProperty("sms_order_confirmation_required")]
        private string _smsOrderConfirmationRequired;
        public bool SmsOrderConfirmationRequired { get { return _smsOrderConfirmationRequired == null || !_smsOrderConfirmationRequired.Equals("1") ? false : true; } }

        [JsonProperty("sms_order_confirmation_message")]
        public string SmsOrderConfirmationMessage;

        [JsonProperty("show_sms_order_confirmation_message")]
        private string _showSmsOrderConfirmationMessage;
        public bool ShowSmsOrderConfirmationMessage { get { return _showSmsOrderConfirmationMessage == null || !_showSmsOrderConfirmationMessage.Equals("1") ? false : true; } }

        [JsonProperty("edit_sms_order_confirmation_message")]
        private string _editSmsOrderConfirmationMessage;
        public bool EditSmsOrderConfirmationMessage { get { return _editSmsOrderConfirmationMessage == null || !_editSmsOrderConfirmationMessage.Equals("1") ? false : true; } }

        [JsonProperty("sms_booking_confirmation_enabled")]
        private string _smsBookingConfirmationEnabled;
        public bool SmsBookingConfirmationEnabled { get { return string.IsNullOrEmpty(_smsBookingConfirmationEnabled) ? false : _smsBookingConfirmationEnabled.Equals("1"); } }

        [JsonProperty("sms_booking_confirmation_required")]
        private string _smsBookingConfirmationRequired;
        public bool SmsBookingConfirmationRequired { get { return _smsBookingConfirmationRequired == null || !_smsBookingConfirmationRequired.Equals("1") ? false : true; } }

        [JsonProperty("sms_booking_confirmation_message")]
        public string SmsBookingConfirmationMessage;

        [JsonProperty("show_sms_booking_confirmation_message")]
        private string _showSmsBookingConfirmationMessage;
        public bool ShowSmsBookingConfirmationMessage { get { return _showSmsBookingConfirmationMessage == null || !_showSmsBookingConfirmationMessage.Equals("1") ? false : true; } }

        [JsonProperty("edit_sms_booking_confirmation_message")]
        private string _editSmsBookingConfirmationMessage;
        public bool EditSmsBookingConfirmationMessage { get { return _editSmsBookingConfirmationMessage == null || !_editSmsBookingConfirmationMessage.Equals("1") ? false : true; } }

        [JsonProperty("record_incoming")]
        private string _recordIncoming;
        public bool RecordIncoming { get { return _recordIncoming == null || !_recordIncoming.Equals("1") ? false : true; } }

        /// <summary>
        /// AddToCache also copies this into the updated column, next to the copy inside the json.
        /// </summary>
        [JsonProperty("modified")]
        public string Modified;
        /// <summary>
        /// Serialized as "TasksUpdated"; AddToCache also writes it to the tasks_updated column,
        /// which is where GetTaskUpdateTime reads it back.
        /// </summary>
        public string TasksUpdated { get; set; }

        [JsonProperty("products")]
        public Product[] Products;
        [JsonProperty("resources")]
        public Resource[] Resources;
        [JsonProperty("service_id")]
        private string _externalServiceId;
        /// <summary>
        /// True when the server sent any non-empty service_id, whatever its value.
        /// </summary>
        public bool HasExternalService { get { return !string.IsNullOrEmpty(_externalServiceId); } }

        /// <summary>
        /// Stored in the cached json under the property name, which RemoveFromCache passes to
        /// LoadListColumns as listName.
        /// </summary>
        public Dictionary<int, string> TaskListColumns { get; set; } // List of columns the user has selected to display
        /// <summary>
        /// Serialized under "sorted_column", the key LoadSortColumn looks for in the cached json.
        /// </summary>
        [JsonProperty("sorted_column")]
        public SortColumn SortedColumn { get; set; } // task_list sorted column
        public Dictionary<int, string> RedialListColumns { get; set; } // List of columns the user has selected to display
        public Dictionary<int, string> ContactStatuses { get; set; } // List of contact-statuses the user has selected to see tasks for
        public Dictionary<int, string> ContactUsers { get; set; } // List of users the user has selected to see tasks for
        public Dictionary<int, string> PaymentTerms { get; set; } // List of Payment Terms
        public Dictionary<int, string> BillingMethods { get; set; } // List of Billing methods
        public Dictionary<int, string> DeliveryMethods { get; set; } // List of Delivery methods
        public Dictionary<int, string> DeliveryTerms { get; set; } // List of Delivery terms
        public Status[] Statuses;

        /// <summary>
        /// Linear search of CallLists by Id; returns the first match, or null when none matches.
        /// CallLists must not be null, since foreach over null throws.
        /// </summary>
        public CallList GetContactsCallList(int call_list_id)
        {
            foreach (CallList c in CallLists)
            {
                if (c.Id == call_list_id)
                {
                    return c;
                }
            }
            return null;
        }

        /// <summary>
        /// A campaign converted to text shows as its name; null if Name is unset.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }

        #region ICacheable
        /// <summary>
        /// Reads tasks_updated from this campaign's cached row; stays null when no row matches this
        /// Id and api_key.
        /// </summary>
        public string GetTaskUpdateTime(SQLiteDatabase db, string api_key)
        {
            string updated = null;
            DataRow row = db.Row("SELECT tasks_updated FROM campaigns WHERE id = ? AND api_key = ?", Id, api_key);
            if (row != null && row["tasks_updated"] != null)
            {
                updated = row["tasks_updated"].ToString();
            }
            return updated;
        }

        /// <summary>
        /// Parses the cached json and deserializes its "sorted_column" value. Returns null when
        /// there is no row, no such key, or the json fails to parse or convert; failures are
        /// logged, not thrown.
        /// </summary>
        public SortColumn LoadSortColumn(SQLiteDatabase db, string api_key)
        {
            DataRow row = db.Row("SELECT json FROM campaigns WHERE id = ? AND api_key = ?", Id, api_key);
            try
            {
                if (row != null && row["json"] != null)
                {
                    string json = row["json"].ToString();
                    // JObject.Parse throws on malformed json; the catch below turns that into a
                    // logged null.
                    JObject jsonObject = JObject.Parse(json);
                    if (jsonObject["sorted_column"] != null)
                    {
                        return JsonConvert.DeserializeObject<SortColumn>(jsonObject["sorted_column"].ToString());
                    }
                }
            }
            catch (Exception e)
            {
                Log.Instance.WriteLog("Failed to load SortColumn");
                Log.Instance.WriteLog(e.Message);
            }
            return null;
        }

        /// <summary>
        /// Works like LoadSortColumn for any top-level key named by listName whose value maps
        /// integer keys to strings, such as {"1":"Name"}. Returns null on no row, no key, or a
        /// logged parse failure.
        /// </summary>
        public Dictionary<int, string> LoadListColumns(SQLiteDatabase db, string api_key, string listName)
        {
            DataRow row = db.Row("SELECT json FROM campaigns WHERE id = ? AND api_key = ?", Id, api_key);
            try
            {
                if (row != null && row["json"] != null)
                {
                    string json = row["json"].ToString();
                    JObject jsonObject = JObject.Parse(json);
                    if (jsonObject[listName] != null)
                    {
                        return JsonConvert.DeserializeObject<Dictionary<int, string>>(jsonObject[listName].ToString());
                    }
                }
            }
            catch (Exception e)
            {
                Log.Instance.WriteLog("Failed to load TaskListColumns");
                Log.Instance.WriteLog(e.Message);
            }
            return null;
        }

        /// <summary>
        /// Removes every cached task of this campaign under this API key; the campaign row itself
        /// stays.
        /// </summary>
        public void DeleteCampaignTasks(SQLiteDatabase db, string api_key)
        {
            db.Query("DELETE FROM tasks WHERE api_key = ? AND campaign_id = ?", api_key, Id);
        }

        /// <summary>
        /// Writes the whole object, private JsonProperty fields included, into the json column,
        /// with Modified and TasksUpdated also as separate columns. Update calls RemoveFromCache
        /// first, so the old row is replaced rather than joined by a second one.
        /// </summary>
        public void AddToCache(SQLiteDatabase db, string api_key)
        {
            db.Query("INSERT INTO campaigns(id, api_key, json, updated, tasks_updated) VALUES(?, ?, ?, ?, ?)",
                Id, api_key, JsonConvert.SerializeObject(this), Modified, TasksUpdated);
        }

        /// <summary>
        /// Before deleting, fills TasksUpdated, TaskListColumns, RedialListColumns and SortedColumn
        /// from the row about to go, each only if it is empty here, so the next AddToCache writes
        /// them back. Values already set here win over cached ones. Example: a campaign freshly
        /// parsed from the server has no TaskListColumns; if the cached json held {"1":"Name"},
        /// that dictionary is copied in before the row is deleted.
        /// </summary>
        public void RemoveFromCache(SQLiteDatabase db, string api_key)
        {
            if (String.IsNullOrEmpty(TasksUpdated))
            {
                TasksUpdated = GetTaskUpdateTime(db, api_key);
            }
            if (Utils.IsEmptyDictionary(TaskListColumns))
            {
                // An empty cached dictionary is not copied, so the property stays as it was, null
                // or empty.
                Dictionary<int, string> cacheTaskListColumns = LoadListColumns(db, api_key, "TaskListColumns");
                if (!Utils.IsEmptyDictionary(cacheTaskListColumns))
                {
                    TaskListColumns = cacheTaskListColumns;
                }
            }
            // Same fallback for the redial columns, read from the "RedialListColumns" key.
            if (Utils.IsEmptyDictionary(RedialListColumns))
            {
                Dictionary<int, string> cacheRedialListColumns = LoadListColumns(db, api_key, "RedialListColumns");
                if (!Utils.IsEmptyDictionary(cacheRedialListColumns))
                {
                    RedialListColumns = cacheRedialListColumns;
                }
            }
            // Checked against null rather than emptiness, as the dictionaries are, since
            // SortColumn is a single object.
            if (SortedColumn == null)
            {
                SortColumn cacheSortedColumn = LoadSortColumn(db, api_key);
                if (cacheSortedColumn != null)
                {
                    SortedColumn = cacheSortedColumn;
                }
            }
            // Must come after the reads above, because they query this same row.
            db.Query("DELETE FROM campaigns WHERE id = ? AND api_key = ?", Id, api_key);
        }

        /// <summary>
        /// Returns every cached campaign row for this API key, not only this campaign's.
        /// </summary>
        public DataTable LoadFromCache(SQLiteDatabase db, string api_key)
        {
            return db.All("SELECT * FROM campaigns WHERE api_key = ?", api_key);
        }

        /// <summary>
        /// Rewrites the cached row, keeping what RemoveFromCache keeps.
        /// </summary>
        public void Update(SQLiteDatabase db, string api_key, bool skip = false)
        {
            // Order matters: RemoveFromCache reads the old row to fill empty fields and then
            // deletes it; AddToCache then inserts the merged object.
            RemoveFromCache(db, api_key);
            AddToCache(db, api_key);
        }

        /// <summary>
        /// A campaign has no outcome, so this is Update.
        /// </summary>
        public void UpdateRedial(SQLiteDatabase db, string api_key, JObject request, bool skip = false)
        {
            Update(db, api_key, skip);
        }

        /// <summary>
        /// A campaign has no outcome: always null.
        /// </summary>
        public JObject GetOutcomeJson(SQLiteDatabase db, string api_key)
        {
            return null;
        }
        #endregion
    }
}
