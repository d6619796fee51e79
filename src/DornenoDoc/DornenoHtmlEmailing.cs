using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using Dorneno.DornenoApp;
using Dorneno.DornenoItem;
using Email;

namespace Dorneno.DornenoDoc
{
    /// <summary>
    /// Sends an HTML mail, made from an e-mail template (a TEMPLATE item with an HTML file, merged
    /// with the main item by <see cref="DornenoMerge"/>), to the recipients of the main item,
    /// through App.Email.
    /// </summary>
    public class DornenoHtmlEmailing
    {
        private App m_App;
        private string m_sEmailTemplateKey;
        private string m_sFrom;
        private string m_sSubject;
        private IDornenoItem m_diMainItem;
        private List<string> m_lstRecipients = new List<string>();
        private int m_iMailsSent;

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
        /// The file of the main item (its first BLOB with a stored file) is attached.
        /// </summary>
        public bool IncludeAttachedFile { get; set; }

        /// <summary>
        /// Key of the role (relation type) whose related items receive the mail; null for all.
        /// </summary>
        public string SelectedRoleKey { get; set; }

        /// <summary>
        /// Number of mails sent.
        /// </summary>
        public int MailsSent
        {
            get { return m_iMailsSent; }
        }

        /// <summary>
        /// Adds the item whose fields fill the template.
        /// </summary>
        public void AddMainItem(IDornenoItem diMainItem)
        {
            m_diMainItem = diMainItem;
        }

        /// <summary>
        /// Adds the recipients of the main item: the e-mail addresses (EMAIL1) of its related
        /// items (of <see cref="SelectedRoleKey"/> when it is set); bUseAddress uses the main
        /// item's own address field (EMAIL1) instead.
        /// </summary>
        public void AddRecipientsFromMainItem(bool bUseAddress)
        {
            if (bUseAddress)
            {
                AddRecipient(DornenoGlobal.ConvertNullAndTrim(m_diMainItem.ItemDataRow["EMAIL1"]));
                return;
            }
            DataSet dsRoles = m_diMainItem.GetRoleDataSet();
            string sSelected = string.IsNullOrEmpty(SelectedRoleKey) ? null : "," + m_App.Item.GetSelectedRoleItems(dsRoles, SelectedRoleKey, string.Empty) + ",";
            foreach (DataRow drRole in dsRoles.Tables[0].Rows)
            {
                string sKey = DornenoGlobal.ConvertNullAndTrim(drRole["ITEM_KEY"]);
                if (sSelected == null || sSelected.IndexOf("," + sKey + ",", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    AddRecipient(m_App.Item.QueryField("EMAIL1", sKey));
                }
            }
        }

        /// <summary>
        /// Sends the mails; bOnePerRecipient sends each recipient a mail of its own, else one mail
        /// goes to all.
        /// </summary>
        /// <returns>True when there were recipients and every mail was sent.</returns>
        public bool Send(bool bOnePerRecipient)
        {
            bool bResult = m_lstRecipients.Count > 0;
            try
            {
                if (bResult)
                {
                    DornenoMerge oMerge = new DornenoMerge(new DornenoItemTemplate(m_sEmailTemplateKey, m_App));
                    oMerge.SelectedRoleKey = SelectedRoleKey;
                    oMerge.AddItemToMergeData(m_diMainItem);
                    oMerge.CreateMergeFile();
                    oMerge.ParseTemplateBlocks();
                    string sBody = oMerge.MergedText();

                    string sAttachment = string.Empty;
                    if (IncludeAttachedFile)
                    {
                        foreach (string sBlobKey in m_diMainItem.GetRelItemKeys("BLOB", string.Empty, true))
                        {
                            IDornenoItemBlob diBlob = DornenoItem.DornenoItem.GetIDornenoItemFromKey(sBlobKey, m_App, "BLOB") as IDornenoItemBlob;
                            if (diBlob != null && diBlob.FileExists)
                            {
                                sAttachment = diBlob.FilePath;
                                break;
                            }
                        }
                    }

                    List<string> lstMails = bOnePerRecipient ? m_lstRecipients : new List<string> { string.Join(";", m_lstRecipients) };
                    foreach (string sTo in lstMails)
                    {
                        SendEmailParameter mail = new SendEmailParameter { To = sTo, From = m_sFrom, ReplyTo = ReplyTo, Subject = m_sSubject, HtmlBodyText = sBody };
                        if (sAttachment.Length > 0)
                        {
                            mail.Attachments.Add(sAttachment);
                        }
                        try
                        {
                            m_App.Email.SendEmail(mail);
                            m_iMailsSent++;
                        }
                        catch (Exception e)
                        {
                            Trace.WriteLine(e);
                            bResult = false;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
                bResult = false;
            }
            return bResult;
        }

        /// <summary>
        /// Adds an address to the recipients, once.
        /// </summary>
        private void AddRecipient(string sAddress)
        {
            if (sAddress.Length > 0 && !m_lstRecipients.Exists(s => string.Compare(s, sAddress, true) == 0))
            {
                m_lstRecipients.Add(sAddress);
            }
        }
    }
}
