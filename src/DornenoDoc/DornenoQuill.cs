using System;
using System.Text;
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
            Html
        }

        /// <summary>
        /// CSS of a set of fonts: the default font and size of the editor (Config.QuillDefaultFont,
        /// QuillDefaultFontSize) for the text of the page (Core) or of the editor (Html).
        /// </summary>
        public static string FontsCss(App app, FontsCssStyle eStyle)
        {
            string sSelector = eStyle == FontsCssStyle.Html ? ".ql-editor" : "body";
            return string.Format("{0} {{ font-family: {1}; font-size: {2}; }}\r\n", sSelector, app.Config.QuillDefaultFont, app.Config.QuillDefaultFontSize);
        }

        /// <summary>
        /// The core CSS of the editor: the classes the editor writes in its HTML (alignment,
        /// indent, sizes, direction) and the cells of its tables.
        /// </summary>
        public static string CoreCss(App app)
        {
            StringBuilder sbCss = new StringBuilder();
            sbCss.AppendLine(".ql-align-center { text-align: center; }");
            sbCss.AppendLine(".ql-align-right { text-align: right; }");
            sbCss.AppendLine(".ql-align-justify { text-align: justify; }");
            sbCss.AppendLine(".ql-direction-rtl { direction: rtl; text-align: inherit; }");
            for (int iIndent = 1; iIndent <= 8; iIndent++)
            {
                sbCss.AppendFormat(".ql-indent-{0} {{ padding-left: {1}em; }}\r\n", iIndent, iIndent * 3);
            }
            sbCss.AppendLine(".ql-size-small { font-size: 0.75em; }");
            sbCss.AppendLine(".ql-size-large { font-size: 1.5em; }");
            sbCss.AppendLine(".ql-size-huge { font-size: 2.5em; }");
            sbCss.AppendLine("table { border-collapse: collapse; }");
            sbCss.AppendLine("td, th { vertical-align: top; }");
            return sbCss.ToString();
        }
    }
}
