// Stand-in for the PDF conversion server (DornenoPDFConversion), which is outside the program:
// a small HTTP server that is posted a file (its name in ?file=) and answers with the file as
// PDF, converted for real by Debian's wkhtmltopdf (HTML and text files; other files are refused
// with 415). Signing (sign=1) and text recognition (scan=1) are not done.
using System;
using System.IO;
using System.Net;

namespace Dorneno.Stubs
{
    /// <summary>
    /// The PDF conversion server, listening on a URL prefix (such as http://127.0.0.1:8095/DornenoPDFConversion/)
    /// until it is disposed.
    /// </summary>
    public sealed class PdfConversionServer : IDisposable
    {
        private readonly HttpListener m_Listener = new HttpListener();

        /// <summary>
        /// Starts the server on a URL prefix.
        /// </summary>
        public PdfConversionServer(string sPrefix)
        {
            m_Listener.Prefixes.Add(sPrefix);
            m_Listener.Start();
            m_Listener.BeginGetContext(OnRequest, null);
        }

        /// <summary>
        /// Stops the server.
        /// </summary>
        public void Dispose()
        {
            m_Listener.Close();
        }

        private void OnRequest(IAsyncResult arRequest)
        {
            HttpListenerContext context;
            try
            {
                context = m_Listener.EndGetContext(arRequest);
                m_Listener.BeginGetContext(OnRequest, null);
            }
            catch (Exception)
            {
                return;
            }
            Convert(context);
        }

        /// <summary>
        /// Converts the posted file and answers with the PDF, or with an error status and text.
        /// </summary>
        private static void Convert(HttpListenerContext context)
        {
            string sFolder = Path.Combine(Path.GetTempPath(), "pdfconversion-" + Guid.NewGuid().ToString("N"));
            try
            {
                string sExtension = Path.GetExtension(context.Request.QueryString["file"] ?? string.Empty).ToLowerInvariant();
                if (sExtension != ".htm" && sExtension != ".html" && sExtension != ".txt")
                {
                    Answer(context, 415, "text/plain", System.Text.Encoding.UTF8.GetBytes("Cannot convert " + sExtension + " files"));
                    return;
                }
                Directory.CreateDirectory(sFolder);
                string sInput = Path.Combine(sFolder, "input" + sExtension);
                string sOutput = Path.Combine(sFolder, "output.pdf");
                using (FileStream fsInput = File.Create(sInput))
                {
                    context.Request.InputStream.CopyTo(fsInput);
                }
                if (HtmlToPdfRenderer.Convert(sInput, sOutput, true, null, null, false))
                {
                    Answer(context, 200, "application/pdf", File.ReadAllBytes(sOutput));
                }
                else
                {
                    Answer(context, 500, "text/plain", System.Text.Encoding.UTF8.GetBytes("wkhtmltopdf failed"));
                }
            }
            catch (Exception e)
            {
                Answer(context, 500, "text/plain", System.Text.Encoding.UTF8.GetBytes(e.Message));
            }
            finally
            {
                if (Directory.Exists(sFolder))
                {
                    Directory.Delete(sFolder, true);
                }
            }
        }

        private static void Answer(HttpListenerContext context, int iStatus, string sContentType, byte[] abBody)
        {
            context.Response.StatusCode = iStatus;
            context.Response.ContentType = sContentType;
            context.Response.ContentLength64 = abBody.Length;
            context.Response.OutputStream.Write(abBody, 0, abBody.Length);
            context.Response.Close();
        }
    }
}
