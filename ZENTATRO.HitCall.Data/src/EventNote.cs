/*
 * Creates a note from a comment, date and creator, then marks its type as an event note.
 */
using System;

namespace ZENTATRO.HitCall.Data
{
    public class EventNote : Note
    {
        public EventNote(string comment, DateTime date, string noteCreator)
            : base (comment, date, noteCreator)
        {
            NoteType = NoteType.EventNote;
        }
    }
}
