// Stand-in for the AntiXSS library's Microsoft.Security.Application.Sanitizer, which is not
// served: GetSafeHtmlFragment hands on to the HtmlSanitizer package (Ganss.Xss).
using Ganss.Xss;

namespace Microsoft.Security.Application
{
    /// <summary>
    /// Removes what is unsafe (scripts, event handlers, ...) from HTML.
    /// </summary>
    public static class Sanitizer
    {
        /// <summary>
        /// The HTML fragment without its unsafe parts; an empty string for null.
        /// </summary>
        public static string GetSafeHtmlFragment(string sInput)
        {
            if (string.IsNullOrEmpty(sInput))
            {
                return string.Empty;
            }
            return new HtmlSanitizer().Sanitize(sInput);
        }
    }
}
