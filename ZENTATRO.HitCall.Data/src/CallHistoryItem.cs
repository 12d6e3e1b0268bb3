/*
 * Represents one logged phone call of a campaign task and keeps it in the local SQLite table
 * call_history, with each row keyed by an api key. Most getters derive their values from the
 * attached TaskPhoneCall and fall back to zero, null or -1 when no call is attached. AddToCache,
 * Update and UpdateRedial write those derived values into rows. loadStoredValues works the other
 * way: it reads the row's outcome_json text and fills sale, booking and call fields back onto the
 * item, so Id, Call and Contact must be set before it runs. CreateNewestNote builds a JSON note
 * from an outcome model and puts it at the front of Notes.
 */
namespace ZENTATRO.HitCall.Data
{
    using ZENTATRO.HitCall.Database;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Data;
    using System.Linq;

    /// <summary>
    /// Raises PropertyChanged only from the Saved setter; every other property changes without
    /// notification.
    /// </summary>
    public class CallHistoryItem : ICacheable, INotifyPropertyChanged
    {
        /// <summary>
        /// Holds booking times as raw text taken from outcome_json; only loadStoredValues sets
        /// them, and StartTime and EndTime parse them when read.
        /// </summary>
        private string _startTime;
        private string _endTime;

        public int Id { get; set; }

        public int TaskId { get; set; }

        public Campaign Campaign { get; set; }

        /// <summary>
        /// Zero stands for no campaign, and this is the value written to the campaign column.
        /// </summary>
        public int CampaignId
        {
            get
            {
                if (Campaign == null)
                {
                    return 0;
                }

                return Campaign.Id;
            }            
        }

        public Contact Contact { get; set; }

        public List<Note> Notes { get; set; }

        public TaskPhoneCall Call { get; set; }

        /// <summary>
        /// Null when no call is attached. It is written to the number column and is also used to
        /// match rows when every call to the same number is marked completed.
        /// </summary>
        private string _phonenumber
        {
            get
            {
                if (Call == null)
                {
                    return null;
                }

                return Call.PhoneNumber;
            }
        }

        public string Phonenumber
        {
            get
            {
                return _phonenumber;
            }
        }

        /// <summary>
        /// Tries Utils.ConvertDBStringToDateTime first and uses the general parser only when that
        /// yields DateTime.MinValue. An empty or unset booking time stays DateTime.MinValue, so
        /// callers must treat MinValue as no time.
        /// </summary>
        public DateTime StartTime
        {
            get
            {
                DateTime time = DateTime.MinValue;
                if(!String.IsNullOrEmpty(_startTime)) {
                    time = Utils.ConvertDBStringToDateTime(_startTime);
                    if (time.Equals(DateTime.MinValue))
                    {
                        time = Utils.ConvertStringToDateTime(_startTime);
                    }
                }
                return time;
            }
        }

        /// <summary>
        /// Uses the same two-step parse as StartTime, applied to the booking end time.
        /// </summary>
        public DateTime EndTime
        {
            get
            {
                DateTime time = DateTime.MinValue;
                if (!String.IsNullOrEmpty(_endTime))
                {
                    time = Utils.ConvertDBStringToDateTime(_endTime);
                    if (time.Equals(DateTime.MinValue))
                    {
                        time = Utils.ConvertStringToDateTime(_endTime);
                    }
                }
                return time;
            }
        }

        /// <summary>
        /// Filled from move_list_contact_id in outcome_json; it stays 0 when the key is missing or
        /// is not an integer.
        /// </summary>
        public int MoveListContactId { get; set; }

        /// <summary>
        /// Raw start-time text of the call, written unparsed to the datetime_start column.
        /// </summary>
        private string _datetimeStart
        {
            get
            {
                if (Call != null)
                {
                    return Call.CallStartTime;                    
                }

                return null;
            }
        }

        /// <summary>
        /// Null when DatetimeStart is null; otherwise the localized text of that time.
        /// </summary>
        public string GetDateTimeStart
        {
            get
            {
                string val = null;
                var time = DatetimeStart;
                if (time.HasValue)
                {
                    val = Utils.ToLocalizedDateTimeString(time.Value);
                }
                return val;
            }
        }

        /// <summary>
        /// Returns null when there is no call, when the text parses to DateTime.MinValue, or when
        /// the parser throws. An exception is logged and not rethrown, so a bad stored string never
        /// breaks the getter.
        /// </summary>
        public DateTime? DatetimeStart
        {
            get
            {
                DateTime? val = null;

                if (_datetimeStart != null)
                {
                    try
                    {
                        DateTime time = Utils.ConvertStringToDateTime(_datetimeStart);
                        if (!time.Equals(DateTime.MinValue))
                        {
                            val = time;
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Instance.logException(e);
                    }
                }

                return val;
            }
        }

        private string _datetimeEnd
        {
            get
            {
                if (Call != null)
                {
                    return Call.CallEndTime;
                }

                return null;
            }
        }

        /// <summary>
        /// Integer form, 1 or 0, for the incoming column; a missing call counts as 0.
        /// </summary>
        private int _incoming
        {
            get
            {
                if (Call == null)
                {
                    return 0;
                }

                if (!Call.IsIncoming)
                {
                    return 0;
                }

                return 1;
            }
        }

        public bool Incoming
        {
            get
            {
                if (_incoming != 1)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Integer form, 1 or 0, for the answered column; a missing call counts as 0.
        /// </summary>
        private int _answered
        {
            get
            {
                if (Call == null)
                {
                    return 0;
                }

                if (!Call.Answered)
                {
                    return 0;
                }

                return 1;
            }
        }

        /// <summary>
        /// -1 marks a missing call in request_queue_item_id, while Update uses 0 for its own lookup
        /// in that case.
        /// </summary>
        private int _requestQueueItemId
        {
            get
            {
                if (Call == null)
                {
                    return -1;
                }

                return Call.RequestItemId;
            }
        }

        public bool Answered
        {
            get
            {
                if (_answered != 1)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Status id of the call, or null when there is no call or no status; this is stored in the
        /// outcome column.
        /// </summary>
        public int? Outcome
        {
            get
            {
                if (Call == null || Call.Status == null)
                {
                    return null;
                }
                return Call.Status.Id;
            }
        }

        /// <summary>
        /// Looks the outcome id up among the campaign's statuses. An unknown id, a missing outcome
        /// or a missing campaign all give an empty string rather than null.
        /// </summary>
        public string OutcomeStr
        {
            get
            {
                if (Outcome != null && Campaign != null)
                {
                    Status st = Campaign.Statuses.FirstOrDefault(s => s.Id == Outcome);
                    if (st != null)
                    {
                        return st.Name;
                    }

                    return String.Empty;
                }
                return String.Empty;
            }
        }

        /// <summary>
        /// Kept as 0 or 1 so it can be bound directly into the completed column.
        /// </summary>
        private int completed;

        public bool Completed
        {
            get
            {
                return (completed == 0 ? false : true);
            }
            set
            {
                if (!value)
                {
                    completed = 0;
                }
                else
                {
                    completed = 1;
                }
            }
        }

        private bool _saved;

        /// <summary>
        /// Stays false while Campaign is null, whatever is assigned. For example, setting true on
        /// an item without a campaign leaves it false but still raises PropertyChanged.
        /// </summary>
        public bool Saved
        {
            get
            {
                return _saved;
            }
            set
            {
                _saved = (Campaign != null && value);
                OnPropertyChanged("Saved");
            }
        }

        /// <summary>
        /// Campaign has to be assigned before Saved because the Saved setter reads it; with a null
        /// campaign the new item starts unsaved.
        /// </summary>
        public CallHistoryItem(int id, int taskId, Contact contact, Campaign campaign, TaskPhoneCall call, List<Note> notes = null)
        {
            Id = id;
            TaskId = taskId;
            Contact = contact;
            Campaign = campaign;
            Notes = notes;
            Call = call;
            Saved = true;
        }

        /// <summary>
        /// Inserts a new row and replaces Id with the value the insert query returns, so the item
        /// must be added before Update, UpdateRedial or RemoveFromCache can find its row. Contact
        /// and Notes are stored as JSON text. The answered and datetime_end columns are not written
        /// here; only the update methods fill them.
        /// </summary>
        public void AddToCache(SQLiteDatabase db, string api_key)
        {
            string contact = JsonConvert.SerializeObject(Contact);
            string notes = JsonConvert.SerializeObject(Notes);            

            Id = db.Query("INSERT INTO call_history(api_key, number, request_queue_item_id, contact, campaign, notes, incoming, datetime_start, outcome, completed) VALUES(?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
                api_key, _phonenumber, _requestQueueItemId, contact, CampaignId, notes, _incoming, _datetimeStart, Outcome, completed);
        }

        /// <summary>
        /// Deletes only when both the id and the api key match, so a row with the same id under
        /// another key is left alone.
        /// </summary>
        public void RemoveFromCache(SQLiteDatabase db, string api_key)
        {
            db.Query("DELETE FROM call_history WHERE id = ? AND api_key = ?", Id, api_key);
        }

        /// <summary>
        /// Every cached call of the api key, not just this one.
        /// </summary>
        public DataTable LoadFromCache(SQLiteDatabase db, string api_key)
        {
            return db.All("SELECT * FROM call_history WHERE api_key = ?", api_key);
        }

        /// <summary>
        /// Returns null when the row is missing or when its outcome_json text does not parse; a
        /// parse error is swallowed without logging.
        /// </summary>
        public JObject GetOutcomeJson(SQLiteDatabase db, string api_key)
        {
            DataRow row = db.Row("SELECT * FROM call_history WHERE id = ? AND api_key = ?", Id, api_key);

            JObject json = null;

            if (row != null)
            {
                try
                {
                    json = JObject.Parse(row["outcome_json"].ToString());
                }
                catch (Exception)
                {
                    json = null;
                }
            }

            return json;
        }

        /// <summary>
        /// Follows the same write sequence as Update, but takes the outcome JSON from the caller
        /// instead of reading it from api_request_queue. The call columns are written only when
        /// Call is set, so an item without a call keeps its stored number, times and outcome.
        /// </summary>
        public void UpdateRedial(SQLiteDatabase db, string api_key, JObject request, bool skip=false)
        {
            string contact = JsonConvert.SerializeObject(Contact);
            string notes = JsonConvert.SerializeObject(Notes);

            db.Query("UPDATE call_history SET request_queue_item_id = ?, contact = ?, campaign = ?, notes = ? WHERE id = ? AND api_key = ?",
                _requestQueueItemId, contact, CampaignId, notes, Id, api_key);

            if (Call != null)
            {
                db.Query("UPDATE call_history SET number = ?, incoming = ?, answered = ?, outcome = ?, datetime_start = ?, datetime_end = ?, completed = ? WHERE id = ? AND api_key = ?",
                    _phonenumber, _incoming, _answered, Outcome, _datetimeStart, _datetimeEnd, completed, Id, api_key);
            }

            if (request != null && !request.ToString().Equals(String.Empty))
            {
                db.Query("UPDATE call_history SET outcome_json = ? WHERE id = ? AND api_key = ?",
                       request, Id, api_key);
            }

            // Unless skip is set, a completed item marks every row with the same number under this
            // api key as completed, not just its own row.
            if (!skip && completed == 1)
            {
                db.Query("UPDATE call_history set completed = ? WHERE number = ? AND  api_key = ?",
                       completed, _phonenumber, api_key);
            }

            // A task_id from the request replaces the stored task only when it parses to a
            // positive number. Otherwise task_id is left as it is, whereas Update falls back to
            // TaskId in that case.
            int req_task_id = 0;
            if (request != null && int.TryParse(request["task_id"].ToString(), out req_task_id) && req_task_id > 0)
            {
                db.Query("UPDATE call_history SET task_id = ? WHERE id = ? AND api_key = ?",
                        req_task_id, Id, api_key);
            }
        }

        /// <summary>
        /// Rewrites the row from the in-memory fields, then copies the queued API request text for
        /// this call into outcome_json and takes its task_id for the task_id column.
        /// </summary>
        public void Update(SQLiteDatabase db, string api_key, bool skip=false)
        {
            string contact = JsonConvert.SerializeObject(Contact);
            string notes = JsonConvert.SerializeObject(Notes);

            db.Query("UPDATE call_history SET request_queue_item_id = ?, contact = ?, campaign = ?, notes = ? WHERE id = ? AND api_key = ?",
                _requestQueueItemId, contact, CampaignId, notes, Id, api_key);

            if (Call != null)
            {
                db.Query("UPDATE call_history SET number = ?, incoming = ?, answered = ?, outcome = ?, datetime_start = ?, datetime_end = ?, completed = ? WHERE id = ? AND api_key = ?",
                    _phonenumber, _incoming, _answered, Outcome, _datetimeStart, _datetimeEnd, completed, Id, api_key);
            }

            // When there is no call, the lookup uses id 0 rather than the -1 that
            // _requestQueueItemId reports.
            int? req_queue_item_id = (Call == null ? 0 : Call.RequestItemId);
            DataRow row = db.Row("SELECT * FROM api_request_queue WHERE api_key = ? AND id = ?", api_key, req_queue_item_id);
            int req_task_id = 0;
            if (row != null)
            {
                var request = row["request"];

                if (request != null && !request.ToString().Equals(String.Empty))
                {
                    db.Query("UPDATE call_history SET outcome_json = ? WHERE id = ? AND api_key = ?",
                           request, Id, api_key);

                    // The queued request text has to be JSON with a task_id key, because parse
                    // failures propagate to the caller. A task_id that is not a number leaves
                    // req_task_id at 0.
                    JObject json = JObject.Parse(request.ToString());
                    int.TryParse(json["task_id"].ToString(), out req_task_id);
                }
            }

            if (!skip && completed == 1)
            {
                db.Query("UPDATE call_history set completed = ? WHERE number = ? AND  api_key = ?",
                       completed, _phonenumber, api_key);
            }

            // A positive task_id from the queued request wins; otherwise a positive TaskId is
            // stored; if both are 0 or less, task_id is left unchanged. For example, request task
            // 0 with TaskId 12 stores 12, and request task 7 with TaskId 12 stores 7.
            if (req_task_id <= 0 && TaskId > 0)
            {
                db.Query("UPDATE call_history SET task_id = ? WHERE id = ? AND api_key = ?",
                        TaskId, Id, api_key);
            }
            else if (req_task_id > 0)
            {
                db.Query("UPDATE call_history SET task_id = ? WHERE id = ? AND api_key = ?",
                       req_task_id, Id, api_key);
            }
        }

        /// <summary>
        /// These five collections are filled only by loadStoredValues from outcome_json and are
        /// null until then.
        /// </summary>
        public Dictionary<string, string> SaleFields { get; set; }

        public List<Product> Products { get; set; }

        public Dictionary<string, string> BookingExtraFields { get; set; }

        public Dictionary<string, string> BookingTemplateFields { get; set; }

        public List<Resource> Resources { get; set; }

        /// <summary>
        /// Returns without changes when the row is missing or outcome_json is empty, and logs and
        /// returns when the text does not parse. After a successful parse it overwrites TaskId,
        /// MoveListContactId and most fields of Call, so Call and Contact must not be null.
        /// </summary>
        public void loadStoredValues(SQLiteDatabase db, string api_key)
        {
            DataRow row = db.Row("SELECT * FROM call_history WHERE api_key = ? AND id = ?", api_key, Id);

            if (row == null)
            {
                return;
            }

            object outcomeJson = row["outcome_json"];

            if (outcomeJson == null || outcomeJson.ToString().Equals(String.Empty))
            {
                return;
            }

            JObject request;

            try
            {
                request = JObject.Parse(outcomeJson.ToString());
            }
            catch (Exception e)
            {
                Log.Instance.WriteLog("PARSE FAIL - outcome_json");
                Log.Instance.logException(e);
                return;
            }

            SaleFields = GetSaleFields(request);
            Products = GetSaleProducts(request);
            BookingExtraFields = GetBookingFields(request, "extra_fields");
            BookingTemplateFields = GetBookingFields(request, "template_fields");
            Resources = GetBookingResources(request);
            _startTime = (request["booking_start_time"] != null ? request["booking_start_time"].ToString() : string.Empty);
            _endTime = (request["booking_end_time"] != null ? request["booking_end_time"].ToString() : string.Empty);

            int move_list_contact_id = 0;
            if(request["move_list_contact_id"] != null)
            {
                int.TryParse(request["move_list_contact_id"].ToString(), out move_list_contact_id);
            }
            MoveListContactId = move_list_contact_id;

            // Unlike move_list_contact_id, the keys task_id, status, duration, answered, incoming,
            // dialed, call_endtime, dialednumber, dial_after, is_personal_callrequest,
            // online_duration and comment are read without a presence check. outcome_json
            // therefore has to carry all of them.
            int task_id = 0;
            int.TryParse(request["task_id"].ToString(), out task_id);
            TaskId = task_id;

            if (request["sale_id"] != null)
            {
                int sale_id = 0;
                int.TryParse(request["sale_id"].ToString(), out sale_id);
                Call.SaleId = sale_id;
            }

            if (request["booking_id"] != null)
            {
                int bookingId = 0;
                int.TryParse(request["booking_id"].ToString(), out bookingId);
                Call.BookingId = bookingId;
            }

            int outcome;
            // The status id is matched against the campaign's statuses. A missing campaign or an
            // unknown id clears Call.Status and sets a localization key on Contact.InfoMessage,
            // while a known status resets InfoMessage to null.
            int.TryParse(request["status"].ToString(), out outcome);
            Status status = (Campaign != null ? Campaign.Statuses.FirstOrDefault(s => s.Id == outcome) : null);
            Call.Status = status;
            Contact.InfoMessage = status == null ? "lng_outcomenotfound" : null;

            Call.CallDuration = request["duration"].ToString();

            // Only the text Yes, in any letter case, counts as answered; any other value, such as
            // 1 or true, sets false.
            string answered = request["answered"].ToString();
            if (answered != null && answered.Equals("Yes", StringComparison.InvariantCultureIgnoreCase))
            {
                Call.Answered = true;
            }
            else
            {
                Call.Answered = false;
            }

            int request_queue_item_id = 0;
            // The queue item id comes from the row's own column, not from the JSON.
            int.TryParse(row["request_queue_item_id"].ToString(), out request_queue_item_id);
            Call.RequestItemId = request_queue_item_id;

            int is_incoming;
            int.TryParse(request["incoming"].ToString(), out is_incoming);
            // Only 1 means incoming; any other number or a non-number gives false.
            Call.IsIncoming = (is_incoming == 1? true : false);

            Call.CallStartTime = request["dialed"].ToString();
            Call.CallEndTime = request["call_endtime"].ToString();
            Call.PhoneNumber = request["dialednumber"].ToString();
            Call.CallRequestDateTime = request["dial_after"].ToString();

            int is_personal_callrequest;
            int.TryParse(request["is_personal_callrequest"].ToString(), out is_personal_callrequest);
            Call.IsPersonalCallRequest = (is_personal_callrequest == 1? true : false);
            
            Call.OnlineDuration = request["online_duration"].ToString();
            Call.Comment = request["comment"].ToString();
        }

        /// <summary>
        /// Turns the fields object into a string map, storing each value as its token text, so
        /// nested objects or arrays become JSON text. A missing fields key gives an empty map.
        /// </summary>
        private Dictionary<string, string> GetSaleFields(JObject request)
        {
            Dictionary<string, string> fields = new Dictionary<string, string>();
            JToken breq = request["fields"];

            if (breq != null)
            {
                JObject breqFiels = breq.Value<JObject>();

                if (breqFiels != null)
                {
                    List<string> props = breqFiels.Properties().Select(p => p.Name).ToList();

                    foreach (string key in props)
                    {
                        string val = String.Empty;

                        JToken breqvTok = breqFiels[key];
                        if (breqvTok != null)
                        {
                            val = breqvTok.ToString();
                        }

                        fields.Add(key, val);
                    }
                }
            }

            return fields;
        }

        /// <summary>
        /// Builds one Product per property of order_products from that property's value token; the
        /// property names are dropped.
        /// </summary>
        private List<Product> GetSaleProducts(JObject request)
        {
            List<Product> _products = new List<Product>();
            JToken breq = request["order_products"];

            if (breq != null)
            {
                JObject breqFiels = breq.Value<JObject>();

                if (breqFiels != null)
                {
                    List<string> props = breqFiels.Properties().Select(p => p.Name).ToList();

                    foreach (string key in props)
                    {
                        Product p = new Product(breq[key]);

                        _products.Add(p);
                    }
                }
            }

            return _products;
        }

        /// <summary>
        /// Reads booking_fields[bookingfieldType], for example extra_fields or template_fields,
        /// into a string map. The map is empty when booking_fields or the chosen section is missing
        /// or has no values.
        /// </summary>
        private Dictionary<string, string> GetBookingFields(JObject request, string bookingfieldType)
        {
            Dictionary<string, string> fields = new Dictionary<string, string>();
            JToken btok = request["booking_fields"];

            if (btok != null && btok.HasValues)
            {
                JToken ftok = btok[bookingfieldType];
                JObject breq = (ftok != null ? ftok.Value<JObject>() : null);

                if (breq != null && breq.HasValues)
                {
                    List<string> props = breq.Properties().Select(p => p.Name).ToList();

                    foreach (string key in props)
                    {
                        string val = String.Empty;

                        JToken breqvTok = breq[key];
                        if (breqvTok != null)
                        {
                            val = breqvTok.ToString();
                        }

                        fields.Add(key, val);
                    }
                }
            }

            return fields;
        }

        /// <summary>
        /// Builds one Resource per property of booking_resources; a missing key gives an empty
        /// list.
        /// </summary>
        private List<Resource> GetBookingResources(JObject request)
        {
            List<Resource> _resources = new List<Resource>();
            JToken breq = request["booking_resources"];

            if (breq != null)
            {
                JObject breqFiels = breq.Value<JObject>();

                if (breqFiels != null)
                {
                    List<string> props = breqFiels.Properties().Select(p => p.Name).ToList();

                    foreach (string key in props)
                    {
                        Resource r = new Resource(breq[key]);

                        _resources.Add(r);
                    }
                }
            }

            return _resources;
        }

        /// <summary>
        /// Does nothing when the model has no status name. A call-request or offer note carries the
        /// requested datetime and the comment under msg, while any other note carries status and
        /// comment. The note is inserted at index 0 so that Notes reads newest first.
        /// </summary>
        public void CreateNewestNote(TaskPhoneCall model)
        {
            if (model.Status != null && !String.IsNullOrEmpty(model.Status.Name))
            {
                JObject noteJson;
                // Counts as a call request or offer only when this item's Call has a requested
                // datetime and Status.IsCallRequestOrOffer accepts the status; Call must not be
                // null here.
                bool isCallRequestOrOffer = (!String.IsNullOrEmpty(Call.CallRequestDateTime) && Status.IsCallRequestOrOffer(model.Status));
                if (isCallRequestOrOffer)
                {
                    noteJson = JObject.FromObject(new
                    {
                        datetime = Call.CallRequestDateTime,
                        status = model.Status.Name,
                        msg = model.Comment
                    });
                }
                else
                {
                    noteJson = JObject.FromObject(new
                    {
                        status = model.Status.Name,
                        comment = model.Comment
                    });
                }

                // A positive SavedCallId marks the note as an update of a call that was already
                // saved.
                if (model.SavedCallId > 0)
                {
                    noteJson.Add("update", true);
                }

                string noteText = JsonConvert.SerializeObject(noteJson);
                noteText.Trim();

                Note _note = null;
                // The note type follows the status action: Add_Call_Request gives RedialCallNote,
                // Add_Offer gives OfferCallNote, and anything else gives CallNote, including a
                // call-request status without a datetime. The author is the current worker's name,
                // so Worker must be a User.
                if (isCallRequestOrOffer && model.Status.Action == Status.ActionType.Add_Call_Request)
                {
                    _note = new Note(noteText, System.DateTime.Now, (ApplicationActivity.Instance.Worker as User).Name, NoteType.RedialCallNote);
                }
                else if (isCallRequestOrOffer && model.Status.Action == Status.ActionType.Add_Offer)
                {
                    _note = new Note(noteText, System.DateTime.Now, (ApplicationActivity.Instance.Worker as User).Name, NoteType.OfferCallNote);
                }
                else
                {
                    _note = new Note(noteText, System.DateTime.Now, (ApplicationActivity.Instance.Worker as User).Name, NoteType.CallNote);
                }

                if (Notes == null)
                {
                    Notes = new List<Note>();
                }

                Notes.Insert(0, _note);                
            }
        }

        /// <summary>
        /// True when any row under this api key has the given saved_call_id; the saved_call_id
        /// column is matched, not id.
        /// </summary>
        public static bool CallBelongsToUser(int savedCallId, SQLiteDatabase db, string apiKey)
        {
            return (db.Row("SELECT * FROM call_history WHERE api_key = ? AND saved_call_id = ?", apiKey, savedCallId) == null) ? false
                                                                                                                              : true;
        }


        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Copies the event into a local first, so a handler removed on another thread between the
        /// check and the call cannot cause a null invocation.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                PropertyChangedEventArgs e = new PropertyChangedEventArgs(propertyName);
                handler(this, e);
            }
        }
    }
}
