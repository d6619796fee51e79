/*
 * Works on one book, a container item that is resolved from a key in the constructor, on behalf of
 * a workflow link instance whose key is held from construction. The constructor appends the
 * computer action path to the workflow and throws when the book does not exist. From then on the
 * object can create a new registration in the book, copy an item through the link instance, or
 * start a workflow on a new item. It can also send an HTML mailing for a source item. Most methods
 * catch exceptions, write them to Trace, and return null, false or an empty string instead of
 * throwing.
 */
using Dorneno.DornenoApp;
using Dorneno.DornenoItem;
using System;
using System.Diagnostics;
using System.Linq;

namespace Dorneno.DornenoDoc
{
    /// <summary>
    /// Een computer action op een boek hoort hier!
    /// Niet inheriten van ZTC ComputerAction object
    /// </summary>
    class ComputerActionBook
    {
        private App m_App = null;
        /// <summary>
        /// The book that new items are created in. CreateNewCopyFrom may replace it with the
        /// top-level exclusive document book, and that replacement then applies to every later call
        /// on this instance.
        /// </summary>
        private IDornenoItemContainer m_container = null;
        private string m_sComputeractionLinkInstance = string.Empty;
        private string m_sComputerActionPath = string.Empty;
        private string m_sItemKey = string.Empty;
        /// <summary>
        /// Cache for ChildItemType. An empty string means the value has not been read from the
        /// container yet.
        /// </summary>
        private string m_sChildItemType = string.Empty;
        private string m_sBookname = string.Empty;


        public ComputerActionBook(string sComputeractionLinkInstance, string sComputerActionPath, string sItemKey, App app)
        {
            m_sItemKey = sItemKey;
            m_App = app;
            m_sComputeractionLinkInstance = sComputeractionLinkInstance;
            m_sComputerActionPath = sComputerActionPath;
            // The cast yields null when the key does not resolve to an IDornenoItemContainer; the
            // Exists check below relies on a non-null result.
            m_container = DornenoItem.DornenoItem.GetIDornenoItemFromKey(sItemKey, app, DECOSCOMMON.ITEM_TYPE_CONTAINER) as IDornenoItemContainer;
            // This runs before the existence check, so the path has already been appended when the
            // constructor throws for a missing book.
            m_App.WorkFlow.ComputerActionPathAppend(sComputerActionPath);
            if (!m_container.Exists)
            {
                throw new Exception(string.Format("Book {0} does not exist!", sItemKey));
            }
        }

        /// <summary>
        /// Creer een nieuwe registratie in het boek
        /// </summary>
        /// <returns></returns>
        public string CreateNewRegistrationInBook()
        {
            DornenoItem.DornenoItem  di = DornenoItem.DornenoItem.GetItemFromType(ChildItemType);
            di.Application = m_App;
            // When NewItem fails, nothing is linked and the caller gets an empty string instead of
            // a key.
            if (di.NewItem(m_sItemKey, ChildItemType))
            {
                // The link is made only for DOCUMENT items that have a link instance key. The
                // callee checks both conditions.
                LinkComputerActionToDocumentItem(di);
                return di.ItemKey;
            }
            return string.Empty;
        }

        /// <summary>
        /// Create new item copy from original item plus files
        /// Role Key, replace default document creation role key. There are cases where there are multiple roles, and we need to fill in the exact one.
        /// </summary>
        /// <param name="sOriginalItemKey"></param>
        /// <returns></returns>
        public IDornenoItem CreateNewCopyFrom(string sOriginalItemKey)
        {
            return CreateNewCopyFrom(sOriginalItemKey, string.Empty);
        }

        public IDornenoItem CreateNewCopyFrom(string sOriginalItemKey, string sRoleKey, bool bCopyFiles = true)
        {
            IDornenoItem diNew = null;
            try
            {
                // When the link instance is missing or does not exist, diNew stays null and null
                // is returned. No item is created in that case.
                IDornenoItemWFLinkInstance oWFLinkInstance = DornenoItem.DornenoItem.GetIDornenoItemFromKey(m_sComputeractionLinkInstance, m_App, DornenoItemType.WORKFLOWLINKINSTANCE) as IDornenoItemWFLinkInstance;
                if (oWFLinkInstance != null
                    && oWFLinkInstance.Exists)
                {
                    //Prevent card creation outside exclusive document book scope
                    if (m_container.IsExclusiveDocumentBook)
                    {
                        // For an exclusive document book, the copy is allowed only when the link
                        // instance's main item sits in a matching hierarchy.
                        bool bIsValidHierarchy = false;
                        string exclusiveDocumentBookKey = m_container.ItemKey;
                        IDornenoItemContainer excTopLevelDocumentBook = null;
                        if (oWFLinkInstance.MainItem != null && oWFLinkInstance.MainItem.Container != null)
                        {
                            IDornenoItemContainer oContainer = oWFLinkInstance.MainItem.Container;
                            // The comparison is case-sensitive. For an uppercase DOCUMENT, the
                            // hierarchy is read from the exclusive parent folder book of the
                            // document's container. For other types, such as a zaak, it is read
                            // from the container itself.
                            if (string.Compare(oWFLinkInstance.MainItem.ItemType, "DOCUMENT") == 0)
                            {
                                oContainer = oWFLinkInstance.MainItem.Container.ExclusiveParentFolderBook;
                            }
                            // The hierarchy is valid when the resolved container lists this book's
                            // key among its exclusive document books.
                            bIsValidHierarchy = oContainer.ExclusiveDocumentBooks.Contains(m_container.ItemKey);
                            excTopLevelDocumentBook = oContainer.RootExclusiveDocumentBook;
                            if (!bIsValidHierarchy
                                && excTopLevelDocumentBook != null
                                && string.Compare(m_container.ParentItem, excTopLevelDocumentBook.ItemKey, true) == 0)
                            {
                                //Exception: When zaak has exclusive document book, and wfli is published from there (on the zaak), then normal folder book of this zaak is also valid hierarchy
                                //Normal folderbook is parent item of exclusive document book
                                bIsValidHierarchy = true;
                                // From here on, the copy is created in the top-level book instead
                                // of the exclusive book. Because the field is overwritten, the
                                // change persists for this object.
                                m_container = excTopLevelDocumentBook;
                            }
                        }
                        // When the main item or its container is missing, the flag is still false
                        // here. The method then yields null, either through this return or through
                        // the catch.
                        if (!bIsValidHierarchy)
                        {
                            Trace.WriteLine("Computer action to send html Emailing/Merge file configured for exclusive document book. But, workflow executed from normal book/other hierarchy, which is not allowed.");
                            Trace.WriteLine($"Workflow exclusive book key: {exclusiveDocumentBookKey} and current item container key/casetype key or exclusive document key: {oWFLinkInstance.MainItem.Container.ItemKey}");
                            return null;
                        }
                    }

                    // The flag is the inverse of bCopyFiles, so copying without files sets
                    // SKIPBLOB to true for the link instance's copy step.
                    oWFLinkInstance.DisplayContext["SKIPBLOB"] = !bCopyFiles;
                    // An empty role key, or ALL in any casing, takes the overload without a role.
                    // For example, "all" behaves like an empty key.
                    if (sRoleKey.Length > 0 && string.Compare(sRoleKey, "ALL", true) != 0)
                    {
                        diNew = oWFLinkInstance.NewItemFromWFLinkInstance(m_container.ItemKey, m_container.ItemType2, sRoleKey);
                    }
                    else
                    {
                        diNew = oWFLinkInstance.NewItemFromWFLinkInstance(m_container.ItemKey, m_container.ItemType2);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return diNew;
        }

        /// <summary>
        /// Initialise/get child item type
        /// </summary>
        public string ChildItemType
        {
            get
            {
                // When the container's ItemType2 is itself empty, the cache stays empty and the
                // container is read again on every access.
                if (m_sChildItemType.Length == 0)
                {
                    m_sChildItemType = m_container.ItemType2;
                }
                
                return m_sChildItemType;
            }

        }

        /// <summary>
        /// Verstuur een html mailing voor het bronitem / Send html mailing for source item
        /// </summary>
        /// <param name="sSourceItemKey"></param>
        /// <param name="sEmailTemplateKey"></param>
        /// <returns></returns>
        public bool CreateHtmlEmailing(string sSourceItemKey, string sEmailTemplateKey, string sSubject, string sReplyTo, string sFrom, bool bIncludeFile)
        {
            bool success = false;
            try
            {
                // The source is looked up as a DOCUMENT, with no address fallback and no selected
                // role. Any exception leaves the result false.
                IDornenoItem diSrc = DornenoItem.DornenoItem.GetIDornenoItemFromKey(sSourceItemKey, m_App, "DOCUMENT");
                success = SendHtmlEmailing(diSrc, sEmailTemplateKey, sSubject, sReplyTo, sFrom, bIncludeFile, false, string.Empty);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return success;
        }

        /// <param name="diSrc">Pas op: Dit kan ook een zaak zijn in het geval van een publicatie actie op een zaak</param>
        /// <param name="sEmailTemplateKey"></param>
        /// <returns></returns>
        public bool CreateHtmlEmailing(IDornenoItem diSrc, string sEmailTemplateKey, string sSubject, string sReplyTo, string sFrom, bool bIncludeFile, string sRoleKey)
        {
            // The role key passes through unchanged. SendHtmlEmailing ignores an empty key and
            // ALL.
            return SendHtmlEmailing(diSrc, sEmailTemplateKey, sSubject, sReplyTo, sFrom, bIncludeFile, false, sRoleKey);
        }

        public bool CreateHtmlEmailing(IDornenoItem diSrc, string sEmailTemplateKey, string sSubject, string sReplyTo, string sFrom, bool bIncludeFile)
        {
            return SendHtmlEmailing(diSrc, sEmailTemplateKey, sSubject, sReplyTo, sFrom, bIncludeFile, false, string.Empty);
        }

        private bool SendHtmlEmailing(IDornenoItem di, string sEmailTemplateKey, string sSubject, string sReplyTo, string sFrom, bool bIncludeFile, bool bUseAddress, string sRoleKey)
        {
            bool success = false;
            try
            {
                // FileMainItemTypes is matched as a pipe-delimited list. Type DOCUMENT is accepted
                // only when "|DOCUMENT|" occurs in it. Any other item type sends nothing and
                // returns false.
                if (m_App.FileMainItemTypes.IndexOf("|" + di.ItemType + "|") >= 0)
                {
                    // The sender is built as sFrom followed by sReplyTo in angle brackets. For
                    // example, "Desk" and "r" give "Desk <r>". A null reply-to concatenates as an
                    // empty string and gives "Desk <>".
                    DornenoHtmlEmailing oDornenoMailing = new DornenoHtmlEmailing(m_App, sEmailTemplateKey, sFrom + " <" + sReplyTo + ">", sSubject);
                    if (sReplyTo != null)
                    {
                        oDornenoMailing.ReplyTo = sReplyTo;
                    }
                   
                    oDornenoMailing.IncludeAttachedFile = bIncludeFile;
                    oDornenoMailing.AddMainItem(di);
                    // A specific role narrows the recipients that are taken from the main item. An
                    // empty key or ALL leaves the selection unchanged.
                    if (sRoleKey.Length > 0 && string.Compare(sRoleKey, "ALL", true) != 0)
                    {
                        oDornenoMailing.SelectedRoleKey = sRoleKey;
                    }
                    
                    // bUseAddress is false on the first attempt and true only on the retry below.
                    oDornenoMailing.AddRecipientsFromMainItem(bUseAddress);
                    success = oDornenoMailing.Send(true);

                    // When no mail went out using the main item's recipients, one retry is made
                    // with bUseAddress true, and its result is returned. Recursion stops because
                    // bUseAddress is then true.
                    if (oDornenoMailing.MailsSent == 0 && bUseAddress == false)
                    {
                        success = SendHtmlEmailing(di, sEmailTemplateKey, sSubject, sReplyTo, sFrom, bIncludeFile, true, sRoleKey);                        
                    }
                    
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return success;
        }

        /// <summary>
        /// Looks for a relation type from the new item to the source item's type first. When that
        /// finds none, it tries the reverse direction and marks the link as inverted. Nothing is
        /// linked when neither direction has a relation type, and exceptions are only traced.
        /// </summary>
        private void LinkSourceItem(DornenoItem.DornenoItem diNew, string sSourceItemKey)
        {
            string sRelTypeKey = string.Empty;
            string sSrcItemType = string.Empty;
            bool bInverted = false;

            try
            {
                sSrcItemType = m_App.Item.GetItemType(sSourceItemKey);
                DornenoItem.DornenoItem.RelTypeInfo info = diNew.GetRelTypeInfo(diNew.ItemKey, sSrcItemType);
                if (info.RelTypeKey.Length == 0)
                {
                    info = diNew.GetRelTypeInfo(sSourceItemKey, diNew.ItemType);
                    bInverted = true;
                }
                if (info.RelTypeKey.Length > 0)
                {
                    diNew.LinkItemByKey(sSourceItemKey, info.RelTypeKey, bInverted, sSrcItemType);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        /// <summary>
        /// Connectie van wizard launch (wfli) naar het document zodat readback naar item werkt.
        /// </summary>
        /// <param name="di"></param>
        private void LinkComputerActionToDocumentItem(DornenoItem.DornenoItem di)
        {
            try
            {
                // Links only when a link instance key is present and the item type equals DOCUMENT
                // ignoring case, unlike the case-sensitive check in CreateNewCopyFrom.
                if (m_sComputeractionLinkInstance != null && m_sComputeractionLinkInstance.Length > 0 && string.Compare(di.ItemType, "DOCUMENT", true) == 0)
                {
                    // The WORKFLOWLINKINSTANCEDOC1 relation ties the link instance to the
                    // document. Failures are written to Trace without a line break.
                    di.LinkItemByKey(m_sComputeractionLinkInstance, "WORKFLOWLINKINSTANCEDOC1", true, -1, false, DornenoItemType.WORKFLOWLINKINSTANCE);
                }
            }
            catch(Exception e)
            {
                Trace.Write(e);
            }
        }

        /// <summary>
        /// Create item in exclusive document book and start a workflow on top of that.
        /// </summary>
        /// <param name="sWorkflowToStart"></param>
        internal bool CreateNewItemAndStartWorkflow(string sWorkflowToStart)
        {
            bool success = false;
            try
            {
                // This resolves the link instance the same way as CreateNewCopyFrom but skips the
                // exclusive book hierarchy check.
                IDornenoItemWFLinkInstance oWFLinkInstance = DornenoItem.DornenoItem.GetIDornenoItemFromKey(m_sComputeractionLinkInstance, m_App, DornenoItemType.WORKFLOWLINKINSTANCE) as IDornenoItemWFLinkInstance;
                if (oWFLinkInstance != null
                    && oWFLinkInstance.Exists)
                {
                    // Creation and the workflow start are both left to the link instance, using
                    // the book key and ItemType2. The result is false when the link instance is
                    // missing or the call throws.
                    success = oWFLinkInstance.CreateNewItemAndStartWorkflow(m_container.ItemKey, m_container.ItemType2, sWorkflowToStart);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return success;
        }
    }
}
