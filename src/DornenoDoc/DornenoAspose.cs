using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Dorneno.DornenoApp;

namespace Dorneno.DornenoDoc
{
    /// <summary>
    /// Conversion of HTML pages to PDF.
    /// </summary>
    public static class DornenoAspose
    {
        /// <summary>
        /// Converts an HTML file to a PDF file.
        /// </summary>
        /// <param name="sHtmlFile">The HTML file.</param>
        /// <param name="sPdfFile">The PDF file to write.</param>
        /// <param name="bPortrait">Portrait pages (else landscape).</param>
        /// <param name="sHeaderLogoPath">Image shown in the page header; empty for none.</param>
        /// <param name="bPageNumbers">Number the pages.</param>
        /// <param name="bPdfA">Write PDF/A.</param>
        /// <param name="app">The application.</param>
        /// <param name="sHeaderTemplate">HTML of the page header.</param>
        /// <param name="sFooterTemplate">HTML of the page footer.</param>
        /// <returns>True when the PDF was written.</returns>
        /// <remarks>
        /// The header (the logo above the header template) and the footer are pages of their own
        /// beside the PDF file, kept with the intermediate files (Config.DMKeepIntermediateFiles).
        /// The renderer writes no PDF/A; bPdfA gives a plain PDF.
        /// </remarks>
        public static bool CreateHtmlToPdf(string sHtmlFile, string sPdfFile, bool bPortrait, string sHeaderLogoPath, bool bPageNumbers, bool bPdfA, App app, string sHeaderTemplate, string sFooterTemplate)
        {
            bool bResult = false;
            string sHeaderFile = null;
            string sFooterFile = null;
            try
            {
                string sHeaderHtml = sHeaderTemplate ?? string.Empty;
                if (!string.IsNullOrEmpty(sHeaderLogoPath) && File.Exists(sHeaderLogoPath))
                {
                    sHeaderHtml = "<img src=\"" + new Uri(Path.GetFullPath(sHeaderLogoPath)).AbsoluteUri + "\" />" + sHeaderHtml;
                }
                sHeaderFile = WritePage(sPdfFile, ".header.html", sHeaderHtml);
                sFooterFile = WritePage(sPdfFile, ".footer.html", sFooterTemplate);
                if (File.Exists(sPdfFile))
                {
                    File.Delete(sPdfFile);
                }
                bResult = Dorneno.Stubs.HtmlToPdfRenderer.Convert(sHtmlFile, sPdfFile, bPortrait, sHeaderFile, sFooterFile, bPageNumbers);
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            finally
            {
                if (app == null || !app.Config.DMKeepIntermediateFiles)
                {
                    DornenoFSO.DeleteFile(sHeaderFile);
                    DornenoFSO.DeleteFile(sFooterFile);
                }
            }
            return bResult;
        }

        /// <summary>
        /// Writes an HTML fragment as a page beside the PDF file (its name with the suffix);
        /// null when the fragment is empty.
        /// </summary>
        private static string WritePage(string sPdfFile, string sSuffix, string sHtml)
        {
            if (string.IsNullOrWhiteSpace(sHtml))
            {
                return null;
            }
            string sPage = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(sPdfFile)), Path.GetFileNameWithoutExtension(sPdfFile) + sSuffix);
            File.WriteAllText(sPage, "<!DOCTYPE html>\r\n<html><head><meta charset=\"utf-8\"></head><body>" + sHtml + "</body></html>", Encoding.UTF8);
            return sPage;
        }
    }
}
