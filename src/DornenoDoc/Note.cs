using System;

namespace Dorneno.DornenoDoc
{
    /// <summary>
    /// A note in the history of an item.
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
    }
}
