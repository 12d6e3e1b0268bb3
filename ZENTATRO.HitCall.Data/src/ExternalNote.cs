/*
 * Builds a note from a JSON token, taking an optional date and comment and swallowing any lookup
 * or parse error.
 */
using System;
using Newtonsoft.Json.Linq;

namespace ZENTATRO.HitCall.Data
{
    public class ExternalNote : Note
    {
        public ExternalNote(JToken data)
        {
            try
            {
                // A missing or unparseable "date" leaves NoteDate at DateTime.MinValue.
                if (data["date"] != null) 
                {
                    DateTime date = DateTime.MinValue;
                    if (DateTime.TryParse(data["date"].ToString(), out date))
                    {
                        if (date.TimeOfDay.TotalSeconds == 0) 
                        {
                            NoteDate = date.Date;
                        } 
                        else 
                        {
                            NoteDate = date;
                        }
                    }
                }
                NoteComment = data["comment"] != null ? data["comment"].ToString() : string.Empty;
            }
            catch { }
            // This sits outside the try, so even a null token still yields an external note.
            NoteType = NoteType.ExternalNote;
        }
    }
}
