/*
 * Holds a blocklist entry that Json.NET fills from JSON keys, and a small result object that pairs
 * a contact id with a call status id.
 */
using System;
using Newtonsoft.Json;

namespace ZENTATRO.HitCall.Data
{
    public class BlocklistInfo
    {

        /// <summary>
        /// Blocklist info
        /// </summary>
        [JsonProperty("list_id")]
        public String Id { get; set; }

        [JsonProperty("list_name")]
        public String Name { get; set; }

        [JsonProperty("action")]
        public String Action { get; set; }

        /// <summary>
        /// Json.NET fills this private field through its JsonProperty attribute, so the status
        /// arrives as text and is only turned into a number when it is read.
        /// </summary>
        [JsonProperty("call_status")]
        private String callStatus;
        /// <summary>
        /// Parses on every read, and a null, empty or non-numeric value gives 0. For example, "7"
        /// gives 7 and "x" gives 0.
        /// </summary>
        public int CallStatus { get { int statusValue = 0; Int32.TryParse(this.callStatus, out statusValue); return statusValue; } }

        [JsonProperty("reason")]
        public String Reason { get; set; }

    }

    public class BlackListResult
    {
        public int ContactId { get; set; }
        public int CallStatusId { get; set; }

        public BlackListResult(int contactId, int callStatusId)
        {
            this.ContactId = contactId;
            this.CallStatusId = callStatusId;
        }
    }
}
