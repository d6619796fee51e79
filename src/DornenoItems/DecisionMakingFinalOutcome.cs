/*
 * Drives the final-outcome stage of a decision-making dossier. It links a final-outcome workflow
 * activity, marks the main item processed and produces or regenerates its final PDF through
 * DecisionMakingPDF. It also checks in every checked-out document of the case folder. All methods
 * share the App handed to the constructor, and they trace their own exceptions instead of passing
 * them on. In the PDF step, the blob key chosen here decides whether LinkDecisionPdf overwrites an
 * existing PROPOSALPDF blob or creates a new one.
 */
using System;
using System.Data;
using System.Diagnostics;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.DornenoItem;

namespace Dorneno.DornenoItems
{
    /// <summary>DecisionmakingDocument</summary>
    internal class DecisionMakingFinalOutcome
    {
        private App m_App;

        ///<summary>Constructor</summary>
        public DecisionMakingFinalOutcome(App oApp)
        {
            m_App = oApp;
        }

        /// <summary>Create new final outcome activity</summary>
        /// <param name="diDMD">Decisionmaking dossier as IDornenoItem</param>
        /// <param name="sCreator">Creator of final outcome</param>
        internal void InitiateFinalOutcomeActivity(IDornenoItem diDMD, string sCreator)
        {
            try
            {

                // A null App or dossier makes the call a silent no-op: nothing is linked or
                // committed.
                if (m_App != null && diDMD != null)
                {
                    IDecisionMakingWFLinkInstance oFinalOutcome = m_App.WorkFlow.LinkDecisionMakingWorkflowAction(diDMD, DecisionMakingLinkType.FinalOutcome);
                    // TEXT3 of the new activity holds the creator, and Commit persists it before
                    // the attachment step, so the activity is already stored when locking runs.
                    oFinalOutcome.ItemDataRow["TEXT3"] = sCreator;
                    oFinalOutcome.Commit();

                    bool keepDecisionmakingFolderLocked = m_App.Config.KeepDecisionmakingFilesLocked;
                    // The configured value is passed straight through as the lock/unlock argument.
                    oFinalOutcome.LockUnLockAttachments(keepDecisionmakingFolderLocked);
                    
                }

            }
            catch (Exception e)
            {
                // Failures are only traced, so the caller is not told whether the activity was
                // created.
                System.Diagnostics.Trace.WriteLine(e);
            }
        }

        /// <summary>
        /// The finally block forces a garbage collection on every exit, including both returns
        /// inside the try.
        /// </summary>
        internal void CreateFinalPDFandProcessMainItem(IDecisionMakingWFLinkInstance diPendingItem)
        {
            try
            {
                if (diPendingItem != null)
                {
                    // Markeer het hoofditem als verwerkt
                    diPendingItem.MainItem.ItemDataRow["PROCESSED"] = 1;
                    // PROCESSED is committed before any PDF work, so the item stays marked even
                    // when PDF generation fails or returns early.
                    diPendingItem.MainItem.Commit();

                    DecisionMakingPDF dmPDF = new DecisionMakingPDF(m_App);

                    if (diPendingItem.MainItem is IDornenoItemDocument)
                    {
                        string sOutcome = string.Empty;
                        // The outcome is only read when concept and final PDFs are kept separate;
                        // otherwise sOutcome stays empty and the check below never returns early.
                        if (m_App.Config.SaveConceptFinalPdfSeparate)
                        {
                            sOutcome = DornenoGlobal.ConvertNullAndTrim(diPendingItem.ItemDataRow["TEXT5"]);
                        }

                        // An outcome value of "3" skips all PDF work for this item.
                        if (string.Compare(sOutcome, "3") == 0)
                        {
                            return;
                        }

                        DataSet dsPdfItems = ((IDornenoItemDocument)diPendingItem.MainItem).GetBlobItems("PDF");

                        // Als er geen PDF item is, probeer dan die nu nogmaals te maken
                        if (dsPdfItems != null && dsPdfItems.Tables.Count > 0 && dsPdfItems.Tables[0].Rows.Count == 0)
                        {
                            // With no PDF blob yet, a proposal PDF is generated first (FinalPdf is
                            // still false on dmPDF here), and the blob list is read again so the
                            // new row is seen.
                            dmPDF.CreateandLinkPdf(diPendingItem.MainItem);
                            dsPdfItems.Dispose();
                            dsPdfItems = ((IDornenoItemDocument)diPendingItem.MainItem).GetBlobItems("PDF");
                        }
                        if (dsPdfItems != null && dsPdfItems.Tables.Count > 0 && dsPdfItems.Tables[0].Rows.Count > 0)
                        {
                            string sItemKey = string.Empty;
                            dsPdfItems.Tables[0].DefaultView.Sort = "ITEMTYPE_KEY2";
                            // Only PROPOSALPDF blobs are candidates for the final version; other
                            // PDF blobs are ignored.
                            dsPdfItems.Tables[0].DefaultView.RowFilter = "ITEMTYPE_KEY2 = 'PROPOSALPDF'";
                            if (dsPdfItems.Tables[0].DefaultView.Count > 0)
                            {
                                if (!m_App.Config.SaveConceptFinalPdfSeparate)
                                {
                                    // Single-PDF mode: the first proposal PDF row is overwritten
                                    // with the final version.
                                    sItemKey = DornenoGlobal.ConvertNullAndTrim(dsPdfItems.Tables[0].DefaultView[0]["ITEM_KEY"]);
                                }
                                else
                                {
                                    // Separate mode: only a row already titled final is reused; an
                                    // empty key makes LinkDecisionPdf create a new blob beside the
                                    // concept PDF.
                                    sItemKey = GetBlobItemKey(dsPdfItems.Tables[0].DefaultView);
                                }

                                // Geef evt aan PDF-template aan dat het om een final PDF gaat
                                dmPDF.FinalPdf = true;
                                // FinalPdf must be set before this call because template
                                // selection, the blob title and the confidentiality step in
                                // DecisionMakingPDF all read it.
                                dmPDF.LinkDecisionPdf(diPendingItem.MainItem, sItemKey);
                            }
                            // cleanup
                            dsPdfItems.Dispose();
                        }
                    }
                }

                return;
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e);
                return;
            }
            finally
            {
                GC.Collect();
            }
        }

        /// <summary>
        /// Checks in every document of the dossier's case folder that is checked out, whether by
        /// the current user or by another user.
        /// </summary>
        internal void CheckInAllCaseDocuments(IDornenoItemDocument diMainItem)
        {
            try
            {
                if (diMainItem != null)
                {
                    // Rubriek ophalen
                    string[] rubriek = diMainItem.GetRelItemKeys("FOLDER");
                    if (rubriek != null && rubriek.Length > 0)
                    {
                        // Only the first related folder key is used as the case.
                        IDornenoItemFolder dmCase = DornenoItem.DornenoItem.GetIDornenoItemFromKey(rubriek[0], m_App, DornenoObjectType.Folder) as IDornenoItemFolder;
                        if (dmCase != null)
                        {
                            string[] caseDocs = dmCase.GetRelItemKeys("DOCUMENT", true);

                            // Controleer de documenten op uitgecheckte documenten
                            foreach (string docKey in caseDocs)
                            {
                                IDornenoItemDocument dDoc = DornenoItem.DornenoItem.GetIDornenoItemFromKey(docKey, m_App, DornenoObjectType.Document) as IDornenoItemDocument;
                                if (dDoc != null)
                                {
                                    App.CheckInOutStatus checkInOutStatus = dDoc.MayCheckInOutItem();
                                    // Any other status leaves the document untouched; a
                                    // checked-out document is updated no matter who holds it.
                                    if (checkInOutStatus == App.CheckInOutStatus.AlreadyCheckedByCurrentUser ||
                                        checkInOutStatus == App.CheckInOutStatus.AlreadyCheckedByOtherUser)
                                    {
                                        dDoc.UpdateCheckInOutStatus(false);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // An exception ends the loop, so documents after the failing one keep their
                // status.
                Trace.WriteLine(e);
            }
        }

        /// <summary>
        /// Returns sValue unchanged when it or the target language is empty, or when translation
        /// throws.
        /// </summary>
        private string TranslatePDFOutcome(string sValue, string sTargetLanguage)
        {
            try
            {
                if (!string.IsNullOrEmpty(sValue))
                {
                    if (!string.IsNullOrEmpty(sTargetLanguage))
                    {
                        // The label table holds the final-title text in English and Dutch;
                        // GetBlobItemKey asks for EN and compares the result with FINAL.
                        sValue = DornenoGlobal.TranslateValue(@"EN[0]=FINAL|NL[0]=DEFINITIEF BESLUIT|", sValue, sTargetLanguage);
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return sValue;
        }

        /// <summary>
        /// Returns the ITEM_KEY of the first view row whose TEXT1, translated to EN, equals FINAL
        /// ignoring case. For example, rows titled "Concept" then "FINAL" yield the second row's
        /// key. It returns empty when no row matches or on error.
        /// </summary>
        private string GetBlobItemKey(System.Data.DataView dataView)
        {
            string itemKey = string.Empty;

            try
            {
                foreach (System.Data.DataRowView row in dataView)
                {
                    string name = DornenoGlobal.ConvertNullAndTrim(row["TEXT1"]);

                    //  Get language specific blob for the final outcome on the proposalpdf item
                    name = TranslatePDFOutcome(name, "EN");

                    if (!string.IsNullOrEmpty(name) && string.Compare(name, "FINAL", true) == 0)
                    {
                        itemKey = DornenoGlobal.ConvertNullAndTrim(row["ITEM_KEY"]);
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }

            return itemKey;
        }

    }
}
