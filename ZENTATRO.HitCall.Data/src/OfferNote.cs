/*
 * Creates a note from a comment, date and creator, then marks its type as an offer call note.
 */
using System;

namespace ZENTATRO.HitCall.Data
{
    public class OfferNote : Note
    {
        public OfferNote(string comment, DateTime date, string noteCreator)
            : base(comment, date, noteCreator)
        {
            NoteType = NoteType.OfferCallNote;
        }
    }
}
