/*
 * Turns a booking read from JSON into a note whose display text is built from its start time, end
 * time and resource names. FullComment chooses between a compact one-day format and a format with
 * two full date-times, and it appends the resource names joined by FormatedResources. Extra detail
 * rows can be added through AppendInfoRow, which creates the list on first use.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace ZENTATRO.HitCall.Data
{

    public class BookingHistory : INote
    {

        private List<string> _resources;
        private DateTime _orderedDate, _startDate, _endDate;
        public string FullComment
        { get {
                // Only the date parts are compared. A booking from 09:00 to 11:00 on one day shows
                // the date once and then both times, while a booking that crosses midnight shows
                // two full date-time strings.
                if (this.StartDate.Date.Equals(this.EndDate.Date))
                {
                    return String.Format("{0} {1}-{2} ({3})",
                        Utils.ToLocalizedShortDateString(this.StartDate), Utils.ToLocalizedShortTimeString(this.StartDate),
                        Utils.ToLocalizedShortTimeString(this.EndDate),
                        FormatedResources);
                }
                else
                {
                    return String.Format("{0} - {1} ({2})",
                        Utils.ToLocalizedDateTimeString(this.StartDate),
                        Utils.ToLocalizedDateTimeString(this.EndDate),
                        FormatedResources);
                }
            }
        }

        public string NoteComment { get; set; }

        [JsonProperty("resources")]
        public List<String> Resources { 
            get { return _resources; } 
            set { _resources = value; }
        }

        public string FormatedResources {
            get {
                // Resources must be set before this is read, because String.Join throws when the
                // list itself is null.
                return String.Join(", ", Resources);
            }
        }

        [JsonProperty("date")]
        [JsonConverter(typeof(NullDateTimeConverter))]
        public DateTime NoteDate
        { 
            get { return _orderedDate; }
            set { _orderedDate = value; }
        }

        [JsonProperty("start_date")]
        [JsonConverter(typeof(NullDateTimeConverter))]
        public DateTime StartDate { 
            get { return _startDate; } 
            set { _startDate = value; } 
        }

        [JsonProperty("end_date")]
        [JsonConverter(typeof(NullDateTimeConverter))]
        public DateTime EndDate { 
            get { return _endDate; } 
            set { _endDate = value; } 
        }

        public NoteType NoteType { get; set; }

        [JsonProperty("note_creator")]
        public string NoteCreator { get; set; }

        /// <summary>
        /// Stays null until the first row is appended, so readers of MoreInfo must handle null when
        /// an entry has no extra rows.
        /// </summary>
        private List<HistoryInfoRow> _moreInfo = null;
        public List<HistoryInfoRow> MoreInfo
        {
            get { return _moreInfo; }
            private set { _moreInfo = value; }
        }

        public void AppendInfoRow(HistoryInfoRow row){
            // The list is created on the first append, and later calls add to the same list in the
            // order they are made.
            if (_moreInfo == null)
            {
                _moreInfo = new List<HistoryInfoRow>();
            }
            _moreInfo.Add(row);
        }
        public bool HasCreator { get { return !String.IsNullOrEmpty(this.NoteCreator); } }
        public bool ShowNormal { get { return this.HasCreator; } }
    }

}
