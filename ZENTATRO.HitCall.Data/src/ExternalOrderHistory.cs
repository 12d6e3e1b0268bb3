using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace ZENTATRO.HitCall.Data
{
    /// <summary>
    /// An order from the external sales system, shown with its detail rows like BookingHistory.
    /// </summary>
    public class ExternalOrderHistory
    {
        [JsonProperty("date")]
        [JsonConverter(typeof(NullDateTimeConverter))]
        public DateTime NoteDate { get; set; }

        [JsonProperty("note_creator")]
        public string NoteCreator { get; set; }

        /// <summary>
        /// Stays null until the first AppendInfoRow.
        /// </summary>
        public List<HistoryInfoRow> MoreInfo { get; private set; }

        public void AppendInfoRow(HistoryInfoRow row)
        {
            if (MoreInfo == null)
            {
                MoreInfo = new List<HistoryInfoRow>();
            }
            MoreInfo.Add(row);
        }
    }
}
