/*
 * Defines the shared note data model and its JSON mapping. Note text, date, type and creator
 * serialize under snake_case names, and the date goes through a converter that writes a fixed
 * invariant format and reads strings leniently. Subclasses set NoteType in their constructors.
 * Display helpers derive their values from these fields, and info rows collect in a list that is
 * created on first use.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ZENTATRO.HitCall.Data
{
    public class NullDateTimeConverter : DateTimeConverterBase
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
			// Always writes 24-hour invariant text with seconds, whatever the current culture is.
			writer.WriteValue(((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			DateTime dateTime = DateTime.MinValue;
			// Non-string tokens such as null or numbers, and strings that fail to parse, all read
			// as DateTime.MinValue; parsing uses the current culture.
			if (reader.TokenType == JsonToken.String)
			{
				DateTime.TryParse(reader.Value.ToString(), out dateTime);
			}
			return dateTime;
		}
    }
    
    /// <summary>
    /// Data class to store single note data.
    /// </summary>
	public class Note : INote
	{
		/// <summary>
		/// Stays null until AppendInfoRow adds the first row, so readers of NoteInfo must handle
		/// null.
		/// </summary>
		protected List<HistoryInfoRow> _noteInfo;
        public List<HistoryInfoRow> NoteInfo
        {
            get
            {
                return this._noteInfo;
            }
            private set
            {
                this._noteInfo = value;
            }
        }

        string _note;
		DateTime _date = DateTime.MinValue;
        protected string _fullComment;
        
        public Note()
        {
        }

		public Note(string comment, DateTime date, string noteCreator)
        {
			_note = comment;
			_date = date;
			NoteCreator = noteCreator;
		}

        public Note(string comment, DateTime date, string noteCreator, NoteType type)
        {
			this._note = comment;
            this._date = date;
            NoteType = type;
			NoteCreator = noteCreator;
        }

        [JsonProperty("note")]
		public string NoteComment
		{
			get
			{
				return _note;
			}
			set
			{
				_note = value;
			}
		}

		[JsonProperty("note_added")]
		[JsonConverter(typeof(NullDateTimeConverter))]
		public DateTime NoteDate 
		{
			get
			{
				return _date;
			}
			set
			{
				_date = value;
			}
		}

		[JsonProperty("note_type")]
		public NoteType NoteType
        {
            get;
            set;
        }
        
        /// <summary>
        /// Falls back to NoteComment while the stored full comment is null or empty, so setting it
        /// to an empty string brings back the plain text.
        /// </summary>
        public string FullComment
        {
            get
            {
                if (string.IsNullOrEmpty(_fullComment))
                {
                    return NoteComment;
                }
                return _fullComment;
            }
            set
            {
                _fullComment = value;
            }
        }

        [JsonProperty("note_creator")]
		public string NoteCreator
		{
			get;
			set;
		}

        public bool ShowNormal
        {
            get
            {
                // True for notes with a creator, and for external notes even without one.
                return HasCreator || NoteType == NoteType.ExternalNote; 
            }
        }

		public bool HasCreator
		{
			get
			{
				return !string.IsNullOrEmpty(NoteCreator);
			}
		}

        public bool HasDateTime
        {
            get
            {
                // False for a time of exactly midnight, which includes the DateTime.MinValue
                // default.
                return (NoteDate.TimeOfDay.TotalSeconds > 0);
            }
        }

        public void AppendInfoRow(HistoryInfoRow row)
        {
            if (this._noteInfo == null)
            {
                this._noteInfo = new List<HistoryInfoRow>();
            }
            this._noteInfo.Add(row);
        }
	}
	
}
