// Stand-in for the HTML-to-PDF renderer behind DornenoAspose.CreateHtmlToPdf (a library outside
// the program), which is not rebuilt: it hands the page on to Debian's wkhtmltopdf. Debian builds
// wkhtmltopdf against an unpatched Qt, which ignores the header and footer pages and the page
// numbers (it says so on its error output) and writes no PDF/A.
using System;
using System.Diagnostics;
using System.IO;

namespace Dorneno.Stubs
{
    /// <summary>
    /// Renders an HTML page (a file) as a PDF file through wkhtmltopdf.
    /// </summary>
    public static class HtmlToPdfRenderer
    {
        /// <summary>
        /// Renders the HTML file as the PDF file, in portrait or landscape, with the HTML files of
        /// the page header and footer (none when null) and page numbers in the footer.
        /// </summary>
        /// <returns>True when wkhtmltopdf ended well and wrote the PDF file.</returns>
        public static bool Convert(string sHtmlFile, string sPdfFile, bool bPortrait, string sHeaderHtmlFile, string sFooterHtmlFile, bool bPageNumbers)
        {
            string sArguments = "--quiet --enable-local-file-access --orientation " + (bPortrait ? "Portrait" : "Landscape");
            if (!string.IsNullOrEmpty(sHeaderHtmlFile))
            {
                sArguments += " --header-html " + Quote(sHeaderHtmlFile);
            }
            if (!string.IsNullOrEmpty(sFooterHtmlFile))
            {
                sArguments += " --footer-html " + Quote(sFooterHtmlFile);
            }
            if (bPageNumbers)
            {
                sArguments += " --footer-right \"[page] / [topage]\"";
            }
            sArguments += " " + Quote(sHtmlFile) + " " + Quote(sPdfFile);
            ProcessStartInfo psi = new ProcessStartInfo("wkhtmltopdf", sArguments)
            {
                UseShellExecute = false,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(psi))
            {
                string sErrors = process.StandardError.ReadToEnd();
                if (!process.WaitForExit(120000))
                {
                    process.Kill();
                    return false;
                }
                if (sErrors.Length > 0)
                {
                    Trace.WriteLine("wkhtmltopdf: " + sErrors.Trim());
                }
                return process.ExitCode == 0 && File.Exists(sPdfFile) && new FileInfo(sPdfFile).Length > 0;
            }
        }

        private static string Quote(string sPath)
        {
            return "\"" + sPath.Replace("\"", "\\\"") + "\"";
        }
    }
}
