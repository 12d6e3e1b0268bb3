/*
 * Creates a note from a comment, date and creator, then marks its type as a call note.
 */
using System;

namespace ZENTATRO.HitCall.Data
{
    public class CallNote : Note
    {
        public CallNote(string comment, DateTime date, string noteCreator)
            : base(comment, date, noteCreator)
        {
            NoteType = NoteType.CallNote;
        }
    }
}
