using System;
using Dorneno.DornenoApp;
using Dorneno.DornenoItem;

namespace Dorneno.DornenoDoc
{
    /// <summary>
    /// Sends an HTML mail, made from an e-mail template and the fields of items, to the
    /// recipients of the items.
    /// </summary>
    public class DornenoHtmlEmailing
    {
        private App m_App;
        private string m_sEmailTemplateKey;
        private string m_sFrom;
        private string m_sSubject;

        /// <summary>
        /// Creates a mailing with a template, a sender ("Name &lt;address&gt;") and a subject.
        /// </summary>
        public DornenoHtmlEmailing(App app, string sEmailTemplateKey, string sFrom, string sSubject)
        {
            m_App = app;
            m_sEmailTemplateKey = sEmailTemplateKey;
            m_sFrom = sFrom;
            m_sSubject = sSubject;
        }

        /// <summary>
        /// The reply-to address.
        /// </summary>
        public string ReplyTo { get; set; }

        /// <summary>
        /// The file of the main item is attached.
        /// </summary>
        public bool IncludeAttachedFile { get; set; }

        /// <summary>
        /// Key of the role whose related items receive the mail; null for all.
        /// </summary>
        public string SelectedRoleKey { get; set; }

        /// <summary>
        /// Number of mails sent.
        /// </summary>
        public int MailsSent
        {
            get { throw new NotImplementedException("issue #8"); }
        }

        /// <summary>
        /// Adds the item whose fields fill the template.
        /// </summary>
        public void AddMainItem(IDornenoItem diMainItem)
        {
            throw new NotImplementedException("issue #8");
        }

        /// <summary>
        /// Adds the recipients of the main item; bUseAddress uses its own address fields.
        /// </summary>
        public void AddRecipientsFromMainItem(bool bUseAddress)
        {
            throw new NotImplementedException("issue #8");
        }

        /// <summary>
        /// Sends the mails; bOnePerRecipient sends each recipient a mail of its own.
        /// </summary>
        /// <returns>True when the mails were sent.</returns>
        public bool Send(bool bOnePerRecipient)
        {
            throw new NotImplementedException("issue #8");
        }
    }
}
