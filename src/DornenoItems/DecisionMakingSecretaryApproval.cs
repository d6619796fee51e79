/*
 * Handles the secretary activities of a decision-making workflow around a main item. It links a
 * secretary monitor activity or an Agenderen activity and stores the secretary role's name in
 * TEXT3 of each. It can find the newest secretary monitor of a workflow instance and mark open
 * monitors in a caller's view as handled. The creation methods do nothing for a null main item.
 * Only the handling method rethrows the exceptions it traces.
 */
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.DornenoItem;
using System;
using System.Data;
using System.Diagnostics;
using System.Linq;

namespace Dorneno.DornenoItems
{
    /// <summary>
    /// Handling for DMTEMPLATE
    /// </summary>
    class DecisionMakingSecretaryApproval
    {
        private DornenoApp.App m_App;


        public DecisionMakingSecretaryApproval(App oApp)
        {
            m_App = oApp;
        }

        /// <summary>
        /// Start lopende DM zaak /create new DM monitor activity
        /// </summary>
        /// <param name="diMainItem"></param>
        internal void CreateDecisionMonitorActivity(IDornenoItem diMainItem)
        {
            if (diMainItem != null)
            {
                // The secretary role is looked up with the main item cast to IDornenoItemDocument.
                // For other item types, that argument is null. The role's name is stored in TEXT3,
                // and the link instance is committed.
                IDecisionMakingWFLinkInstance wfli = m_App.WorkFlow.LinkDecisionMakingWorkflowAction(diMainItem, DecisionMakingLinkType.SecretaryMonitor);
                wfli.ItemDataRow[Const.C_ITEM_COLUMN_TEXT3] = DornenoUserRole.GetUserRoleNameFromKey(m_App.Config.ZTCSecretaryRole(diMainItem as IDornenoItemDocument), m_App);
                wfli.Commit();
            }
        }

        /// <summary>
        /// Based on WFLIK get the monitoring activity instance to fetch the important values such as secretary etc.
        /// </summary>
        /// <param name="oDecisionMakingWFLinkInstance"></param>
        /// <returns></returns>
        internal IDecisionMakingWFLinkInstance SecretaryMonitorActivity(IDecisionMakingWFLinkInstance oDecisionMakingWFLinkInstance)
        {
            IDecisionMakingWFLinkInstance diMonitor = null;
            try
            {
                if (oDecisionMakingWFLinkInstance != null && oDecisionMakingWFLinkInstance.MainItem != null)
                {
                    // All visible link instances of the workflow are read, then narrowed to
                    // SecretaryMonitor types in uppercase and sorted newest first by ITEM_CREATED.
                    DataSet ds = oDecisionMakingWFLinkInstance.WorkflowInstance.GetVisibleWorkflowLinkInstances(false);
                    if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                    {
                        DataView dv = ds.Tables[0].DefaultView;
                        dv.RowFilter = $"ITEMTYPE_KEY2 = '{DornenoWFParticipant.Type.SecretaryMonitor.ToString().ToUpper()}'";
                        dv.Sort = "ITEM_CREATED DESC";
                        if (dv != null && dv.Count > 0)
                        {
                            // Only the newest match is returned, taken from the expiring cache.
                            // When profiling is on, extra matches are only traced.
                            diMonitor = DornenoItem.DornenoItem.GetIDornenoItemFromExpiringCache(DornenoGlobal.ConvertNullAndTrim(dv[0][Const.C_ITEM_COLUMN_ITEM_KEY]), m_App, DornenoItemType.WORKFLOWLINKINSTANCE) as IDecisionMakingWFLinkInstance;

                            if (m_App.Config.IsProfiling && dv.Count > 1)
                            {
                                Trace.WriteLine($"{dv.Count} SecretaryMonitor instances found, only 1 returned. Key from document: {oDecisionMakingWFLinkInstance.MainItem.ItemKey}");
                            }
                        }
                    }
                    else
                    {
                        // When no rows come back, the method traces the condition and returns
                        // null.
                        Trace.WriteLine($"Could not get SecretaryMonitor activity instance. {nameof(oDecisionMakingWFLinkInstance.WorkflowInstance.GetVisibleWorkflowLinkInstances)} returned null or zero rows");
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return diMonitor;
        }

        /// <summary>
        /// Set monitoring activity to handled.
        /// </summary>
        /// <param name="diMainItem"></param>
        /// <param name="dvWFLinkInstances"></param>
        internal void HandleDecisionMonitorActivity(IDornenoItem diMainItem, DataView dvWFLinkInstances)
        {
            try
            {
                if (diMainItem != null && dvWFLinkInstances != null)
                {
                    if (dvWFLinkInstances.Count > 0)
                    {
                        // The filter is set on the caller's view and stays set after the method
                        // returns. It selects SecretaryMonitor rows whose PROCESSED column is N or
                        // null.
                        dvWFLinkInstances.RowFilter = $"ITEMTYPE_KEY2 like '{DornenoWFParticipant.Type.SecretaryMonitor.ToString().ToUpper()}' AND ({Const.C_ITEM_COLUMN_PROCESSED}='N' OR {Const.C_ITEM_COLUMN_PROCESSED} IS NULL)";
                        if (dvWFLinkInstances != null && dvWFLinkInstances.Count > 0)
                        {
                            foreach (DataRowView drv in dvWFLinkInstances)
                            {
                                IDornenoItemWFLinkInstance WFLi = DornenoItem.DornenoItem.GetIDornenoItemFromKey(DornenoGlobal.ConvertNullAndTrim(drv[Const.C_ITEM_COLUMN_ITEM_KEY]), m_App, DornenoItemType.WORKFLOWLINKINSTANCE) as IDornenoItemWFLinkInstance;
                                // Keys that do not resolve to an existing link instance are
                                // skipped. Each resolved instance is updated for handling and
                                // committed one at a time.
                                if (WFLi != null && WFLi.Exists)
                                {
                                    WFLi.UpdateItemDataRowForHandling();
                                    WFLi.Commit();
                                    Trace.WriteLine($"Handled DM secretary monitor '{WFLi.ItemKey}'");
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                // The exception is rethrown after tracing, so one failure stops the loop and
                // reaches the caller.
                throw;
            }
        }

        /// <summary>
        /// Create Agenderen linkinstance, regardless of document type
        /// </summary>
        /// <param name="diMainItem"></param>
        internal void CreateAgenderenActivity(IDornenoItem diMainItem)
        {
            if (diMainItem != null)
            {
                // TEXT5 is set in memory only. This method does not commit the main item.
                diMainItem.ItemDataRow["TEXT5"] = "Agenderen";
                // The Agenderen link instance gets the same TEXT3 secretary role name as the
                // monitor activity, and it is committed here.
                IDecisionMakingWFLinkInstance wfli = m_App.WorkFlow.LinkDecisionMakingWorkflowAction(diMainItem, DecisionMakingLinkType.Agenderen);
                wfli.ItemDataRow[Const.C_ITEM_COLUMN_TEXT3] = DornenoUserRole.GetUserRoleNameFromKey(m_App.Config.ZTCSecretaryRole(diMainItem as IDornenoItemDocument), m_App);
                wfli.Commit();
            }
        }
    }
}
