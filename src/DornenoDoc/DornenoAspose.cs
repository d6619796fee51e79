using System;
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
        public static bool CreateHtmlToPdf(string sHtmlFile, string sPdfFile, bool bPortrait, string sHeaderLogoPath, bool bPageNumbers, bool bPdfA, App app, string sHeaderTemplate, string sFooterTemplate)
        {
            throw new NotImplementedException("issue #10");
        }
    }
}
