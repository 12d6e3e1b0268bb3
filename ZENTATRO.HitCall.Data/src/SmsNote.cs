/*
 * Creates a note from a comment, date and creator, then marks its type as an SMS note.
 */
using System;

namespace ZENTATRO.HitCall.Data
{
    public class SmsNote : Note
    {
        public SmsNote(string comment, DateTime date, string noteCreator)
            : base(comment, date, noteCreator)
        {
            NoteType = NoteType.SmsNote;
        }
    }
}
