using System;
using System.Diagnostics;
using System.Net.Mail;
using Dorneno.DornenoDoc;
using Dorneno.DornenoItem;
using Email;

namespace Dorneno.DornenoApp
{
    /// <summary>
    /// The mail services of an application: real mail through System.Net.Mail, to the SMTP
    /// server of the settings (SmtpServer, SmtpPort), or as .eml files into the pickup folder
    /// (MailPickupFolder) when one is set.
    /// </summary>
    public class AppEmail : IAppEmail
    {
        private App m_App;

        /// <summary>
        /// Creates the mail services of an application.
        /// </summary>
        public AppEmail(App app)
        {
            m_App = app;
        }

        /// <inheritdoc/>
        public string DornenoMailBoxAddress()
        {
            return m_App.Config.MailBoxAddress;
        }

        /// <inheritdoc/>
        public void SendEmail(SendEmailParameter sendEmailParameter)
        {
            using (MailMessage mmMail = new MailMessage())
            {
                mmMail.From = new MailAddress(string.IsNullOrEmpty(sendEmailParameter.From) ? DornenoMailBoxAddress() : sendEmailParameter.From);
                foreach (string sTo in (sendEmailParameter.To ?? string.Empty).Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (sTo.Trim().Length > 0)
                    {
                        mmMail.To.Add(sTo.Trim());
                    }
                }
                if (!string.IsNullOrEmpty(sendEmailParameter.ReplyTo))
                {
                    mmMail.ReplyToList.Add(sendEmailParameter.ReplyTo);
                    // Mono's mail writer leaves the reply-to list out; the header itself is kept.
                    mmMail.Headers["Reply-To"] = sendEmailParameter.ReplyTo;
                }
                mmMail.Subject = sendEmailParameter.Subject ?? string.Empty;
                mmMail.Body = sendEmailParameter.HtmlBodyText ?? string.Empty;
                mmMail.IsBodyHtml = true;
                foreach (string sFile in sendEmailParameter.Attachments)
                {
                    mmMail.Attachments.Add(new Attachment(sFile));
                }

                using (SmtpClient smtpClient = new SmtpClient(m_App.Config.SmtpServer, m_App.Config.SmtpPort))
                {
                    string sPickupFolder = m_App.Config.MailPickupFolder;
                    if (sPickupFolder.Length > 0)
                    {
                        DornenoFSO.CreateDirectory(sPickupFolder);
                        smtpClient.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
                        smtpClient.PickupDirectoryLocation = sPickupFolder;
                    }
                    smtpClient.Send(mmMail);
                }
            }
        }

        /// <summary>
        /// Mails a new activity to its handlers that want mail (BOL3) and have an address:
        /// the activity (TEXT7), the reference and subject of its item and its due date.
        /// </summary>
        /// <returns>True when a mail was sent.</returns>
        public bool SendWFActivity(IDornenoItemWFLinkInstance wfLinkInstance)
        {
            bool bSent = false;
            try
            {
                Dorneno.DornenoItems.ODornenoItemWFLinkInstance wfli = wfLinkInstance as Dorneno.DornenoItems.ODornenoItemWFLinkInstance;
                if (wfli != null && wfli.ItemDataRow != null && !m_App.Config.EmailServiceIsDisabled)
                {
                    string sFirstHandler;
                    string sTo = wfli.GetHandlersEmail(out sFirstHandler);
                    if (sTo.Length > 0)
                    {
                        string sActivity = DornenoGlobal.ConvertNullAndTrim(wfli.ItemDataRow["TEXT7"]);
                        string sItem = (DornenoGlobal.ConvertNullAndTrim(wfli.ItemDataRow["TEXT9"]) + " " + DornenoGlobal.ConvertNullAndTrim(wfli.MainItem.ItemDataRow["SUBJECT1"])).Trim();
                        DateTime dtDue = DornenoGlobal.ConvertNullToDate(wfli.ItemDataRow["DATE3"]);
                        string sLanguage = m_App.User != null ? m_App.User.Language : m_App.Config.DefaultLanguage;
                        SendEmail(new SendEmailParameter
                        {
                            To = sTo,
                            From = DornenoMailBoxAddress(),
                            Subject = sActivity + " - " + sItem,
                            HtmlBodyText = "<p>" + DornenoGlobal.HtmlEncode(sActivity) + "</p><p>" + DornenoGlobal.HtmlEncode(sItem) + "</p>"
                                + (dtDue == DateTime.MinValue ? string.Empty : "<p>" + DornenoGlobal.HtmlEncode(DornenoDate.CustomDateFormat(dtDue, sLanguage, false)) + "</p>")
                        });
                        bSent = true;
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return bSent;
        }
    }
}
