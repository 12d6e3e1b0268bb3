/*
 * Creates a note from a comment, date and creator, then marks its type as a redial call note.
 */
using System;

namespace ZENTATRO.HitCall.Data
{
    public class RedialNote : Note
    {
        public RedialNote(string comment, DateTime date, string noteCreator)
            : base(comment, date, noteCreator)
        {    
            NoteType = NoteType.RedialCallNote;
        }
    }
}
