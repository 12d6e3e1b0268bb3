/*
 * Describes a note's text, date, type and creator, plus read-only derived views of its comment and
 * display state.
 */
using System;
namespace ZENTATRO.HitCall.Data
{
    public interface INote
    {
        string NoteComment { get; set; }
        string FullComment { get; }
        DateTime NoteDate { get; set; }
        NoteType NoteType { get; set; }
        string NoteCreator { get; set; }
        bool HasCreator { get; }
        bool ShowNormal { get; }
    }
}
