/*
 * Models a call-list task with its contact, notes and dial times, and caches it per API key in the
 * SQLite tasks table, where the whole task is kept as JSON beside its id, call list and campaign.
 * AddToCache and GetInsertSqlQuery build the same insert; the second hands it back as an
 * OpenQueryParam instead of running it. Update rewrites the JSON of the row matching id, api_key
 * and campaign, and UpdateRedial is just Update. ToString supplies the display text that Name
 * returns.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZENTATRO.HitCall.Database;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace ZENTATRO.HitCall.Data {
    public class Task : ICacheable {
        [JsonConverter(typeof(TolerantEnumConverter))]
        public enum TaskStatus {
            Open,
            Active,
            Redial,
            Prospect,
            Offer,
            Unknown,
            // the names the task lists use
            NotStarted = Open,
            Waiting = Open,
            InProgress = Active,
            Call = Redial,
            Sale = Offer,
            Completed = Offer
        }

        /// <summary>
        /// Id, Assigned, Expires, Dialed and Status have no JsonProperty and are written to JSON
        /// under their member names.
        /// </summary>
        public int Id;

        [JsonProperty("call_list_id")]
        public int CallListId;

        [JsonProperty("campaign_id")]
        public int CampaignId;

        [JsonProperty("outcome")]
        public string Outcome;

        [JsonProperty("sale")]
        public JObject sale;

        /// <summary>
        /// Private but marked for JSON, so user_id is read and written through this field; a null
        /// from JSON shows as 0 through UserId.
        /// </summary>
        [JsonProperty("user_id")]
        private int? _userId;


        [JsonConverter(typeof(NullDateTimeConverter))]
        public DateTime Assigned;

        [JsonConverter(typeof(NullDateTimeConverter))]
        public DateTime Expires;

        [JsonProperty("dial_after")]
        [JsonConverter(typeof(NullDateTimeConverter))]
        public DateTime DialAfter;

        [JsonProperty("dial_after_comment")]
        public string DialAfterComment;

        [JsonConverter(typeof(NullDateTimeConverter))]
        public DateTime Dialed;

        public TaskStatus Status;

        private List<Note> _notes;

        public Task()
        {
            // Sets _userId to 0, so a new task starts with a non-null user id, and gives Contact
            // and Notes empty objects so ToString finds a contact.
            UserId = 0;
            Contact = new Contact();
            Notes = new List<Note>();
        }

        public string Name
        {
            get
            {
                return ToString();
            }
        }

        public int UserId
        {
            get { return _userId ?? 0; }
            set { _userId = value; }
        }
        public Contact Contact { get; set; }

        public string DialAfterTime
        {
            get
            {
                return Utils.ToLocalizedDateTimeString(DialAfter);
            }
        }

        public List<Note> Notes
        {
            get
            {
                return _notes;
            }
            set
            {
                _notes = value;
            }
        }
        public bool IsRedial {
            get {
                return Status == TaskStatus.Redial;
            }
        }

        public bool IsOffer {
            get {
                return Status == TaskStatus.Offer;
            }
        }
        public int oldSaleId { get; set; }
        public int oldBookingId { get; set; }
        public int MoveListContactId { get; set; }
        public bool FromCallHistory { get; set; }

        public override string ToString()
        {
            // Picks Company if non-empty, else Name if non-empty, else Firstname and Lastname
            // joined by a space; e.g. empty Company, null Name, Firstname X and Lastname Y give "X
            // Y", and all empty give a single space.
            return (Contact == null) ? "(null)" 
                : (Contact.Company != null && Contact.Company.Length > 0) ? string.Format("{0}", Contact.Company) 
                : ((Contact.Name != null && Contact.Name.Length > 0) ? string.Format("{0}", Contact.Name)
                : string.Format("{0} {1}", Contact.Firstname, Contact.Lastname));
        }

        public OpenQueryParam GetInsertSqlQuery(string api_key)
        {
            // JsonConvert.SerializeObject writes the task's public members, Contact, Notes and
            // read-only ones such as Name included, plus the private _userId, into the json
            // column.
            return new OpenQueryParam("INSERT INTO tasks(task_id, call_list_id, api_key, campaign_id, json) VALUES(?, ?, ?, ?, ?)", Id, CallListId, api_key, CampaignId, JsonConvert.SerializeObject(this));
        }

        public void AddToCache(SQLiteDatabase db, string api_key)
        {
            db.Query("INSERT INTO tasks(task_id, call_list_id, api_key, campaign_id, json) VALUES(?, ?, ?, ?, ?)", Id, CallListId, api_key, CampaignId, JsonConvert.SerializeObject(this));
        }

        public void RemoveFromCache(SQLiteDatabase db, string api_key)
        {
            // Matches on task id and api_key only, so the row is removed whatever its campaign.
            db.Query("DELETE FROM tasks WHERE task_id = ? AND api_key = ?", Id, api_key);
        }

        public void Update(SQLiteDatabase db, string api_key, bool skip = false)
        {
            // campaign_id is part of the match, so if CampaignId changed since the insert, no row
            // matches and nothing is updated.
            db.Query("UPDATE tasks SET json = ? WHERE task_id = ? AND api_key = ? AND campaign_id = ?", JsonConvert.SerializeObject(this), Id, api_key, CampaignId);
        }

        public DataTable LoadFromCache(SQLiteDatabase db, string api_key)
        {
            // Returns every column of every cached task for this key; turning the json column back
            // into tasks is left to the caller.
            return db.All("SELECT * FROM tasks WHERE api_key = ?", api_key);
        }

        /// <summary>
        /// The outcome is kept with the call, not the task, so this is Update.
        /// </summary>
        public void UpdateRedial(SQLiteDatabase db, string api_key, JObject request, bool skip = false)
        {
            Update(db, api_key, skip);
        }

        /// <summary>
        /// The outcome is kept with the call, not the task: always null.
        /// </summary>
        public JObject GetOutcomeJson(SQLiteDatabase db, string api_key)
        {
            return null;
        }
    }
}
