using System;
using System.Globalization;

namespace Dorneno.DornenoDoc
{
    /// <summary>
    /// A note in the history of an item. The history is the memo of the item: each note is one
    /// line of it (<see cref="MemoLine"/>), added by <see cref="Dorneno.DornenoItem.DornenoItem.AddNote"/>.
    /// </summary>
    public class Note
    {
        /// <summary>
        /// Who wrote a note.
        /// </summary>
        public enum enNoteType
        {
            /// <summary>A note that is not of one of the other kinds.</summary>
            Custom = 0,
            /// <summary>A note of the program.</summary>
            System,
            /// <summary>A note a user wrote.</summary>
            User
        }

        /// <summary>
        /// Creates an empty note.
        /// </summary>
        public Note()
        {
        }

        /// <summary>
        /// Creates a note of a kind that a user writes now.
        /// </summary>
        public Note(enNoteType eNoteType, string sUserName, string sText)
        {
            NoteType = eNoteType;
            Date = DateTime.Now;
            UserName = sUserName ?? string.Empty;
            Text = sText ?? string.Empty;
        }

        /// <summary>
        /// Kind of note.
        /// </summary>
        public enNoteType NoteType { get; set; }

        /// <summary>
        /// When the note was written.
        /// </summary>
        public DateTime Date { get; set; }

        /// <summary>
        /// Who wrote the note.
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Text of the note.
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// The note as a line of the memo of an item, as the other lines of a memo are written:
        /// "text (dd-MM-yyyy HH:mm)". The texts of the program name their user themselves.
        /// </summary>
        public string MemoLine
        {
            get { return Text + " (" + Date.ToString("dd-MM-yyyy HH:mm", CultureInfo.InvariantCulture) + ")"; }
        }
    }
}
