using System;
using Dorneno.DornenoApp;

namespace Dorneno.DornenoDoc
{
    /// <summary>
    /// The style sheets of the HTML (Quill) editor, for the decision-making PDFs.
    /// </summary>
    public static class DornenoQuill
    {
        /// <summary>
        /// Sets of fonts.
        /// </summary>
        public enum FontsCssStyle
        {
            /// <summary>The fonts of the core style sheet.</summary>
            Core = 0,
            /// <summary>The fonts of the editor in the web page.</summary>
            Html,
            /// <summary>The fonts of PDFs.</summary>
            Pdf
        }

        /// <summary>
        /// CSS of a set of fonts.
        /// </summary>
        public static string FontsCss(App app, FontsCssStyle eStyle)
        {
            throw new NotImplementedException("issue #10");
        }

        /// <summary>
        /// The core CSS of the editor.
        /// </summary>
        public static string CoreCss(App app)
        {
            throw new NotImplementedException("issue #10");
        }
    }
}
