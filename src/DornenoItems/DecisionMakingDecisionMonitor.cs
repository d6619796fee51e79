/*
 * Manages the final decision-monitor activities of a decision workflow.
 * InitiateDecisionMonitorActivity adds a DecisionFinalMonitor activity carrying the same TEXT3 as
 * the given activity, then locks the given activity's attachments. DecisionMonitorActivity looks
 * up that monitor among the workflow's visible link instances, and HandleDecisionMonitorActivity
 * marks each active one as handled. Both lookups match ITEMTYPE_KEY2 against
 * "DECISIONFINALMONITOR", and all three methods trace and swallow exceptions.
 */
using System;
using Dorneno.DornenoApp;
using Dorneno.DornenoItem;
using Dorneno.DornenoDoc;
using System.Data;
using System.Diagnostics;

namespace Dorneno.DornenoItems
{
    class DecisionMakingDecisionMonitor
    {
        private App m_App;

        public DecisionMakingDecisionMonitor(App oApp)
        {
            m_App = oApp;
        }

        internal void InitiateDecisionMonitorActivity(IDecisionMakingWFLinkInstance oDecisionMakingWFLinkInstance)
        {
            try
            {
                if (m_App != null
                    && oDecisionMakingWFLinkInstance != null
                    && oDecisionMakingWFLinkInstance.MainItem != null)
                {
                    // TEXT3 is copied from the source activity, so the monitor is addressed to the
                    // same user or role text.
                    IDecisionMakingWFLinkInstance diDecisionMakingWFLinkInstance = m_App.WorkFlow.LinkDecisionMakingWorkflowAction(oDecisionMakingWFLinkInstance.MainItem, DecisionMakingLinkType.DecisionFinalMonitor);

                    //set TEXT3/User field
                    diDecisionMakingWFLinkInstance.ItemDataRow[Const.C_ITEM_COLUMN_TEXT3] = oDecisionMakingWFLinkInstance.ItemDataRow[Const.C_ITEM_COLUMN_TEXT3];

                    diDecisionMakingWFLinkInstance.Commit();

                    // Attachments on the originating activity are locked only after the monitor is
                    // committed; if linking throws, nothing is locked.
                    oDecisionMakingWFLinkInstance.LockUnLockAttachments(true);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        /// <summary>
        /// Returns null when no monitor exists, when the link list is empty or when an exception is
        /// caught, so callers must check the result.
        /// </summary>
        internal IDecisionMakingWFLinkInstance DecisionMonitorActivity(IDecisionMakingWFLinkInstance oDecisionMakingWFLinkInstance)
        {
            IDecisionMakingWFLinkInstance diDecisionMakingWFLinkInstance = null;
            try
            {
                if (oDecisionMakingWFLinkInstance != null
                    && oDecisionMakingWFLinkInstance.MainItem != null)
                {
                    DataSet dsAllLinks = oDecisionMakingWFLinkInstance.WorkflowInstance.GetVisibleWorkflowLinkInstances(false);
                    if (dsAllLinks != null && dsAllLinks.Tables.Count > 0 && dsAllLinks.Tables[0].Rows.Count > 0)
                    {
                        DataView dvDecisionMonitors = dsAllLinks.Tables[0].DefaultView;
                        dvDecisionMonitors.RowFilter = Const.C_ITEM_COLUMN_ITEMTYPE_KEY2 + " = 'DECISIONFINALMONITOR'";
                        if (dvDecisionMonitors != null && dvDecisionMonitors.Count > 0)
                        {
                            // The first row of the unsorted view wins; extra monitors are only
                            // traced. The instance is taken from an expiring cache, whereas
                            // HandleDecisionMonitorActivity loads each item by key.
                            diDecisionMakingWFLinkInstance = DornenoItem.DornenoItem.GetIDornenoItemFromExpiringCache(DornenoGlobal.ConvertNullAndTrim(dvDecisionMonitors[0][Const.C_ITEM_COLUMN_ITEM_KEY]), m_App, DornenoItemType.WORKFLOWLINKINSTANCE) as IDecisionMakingWFLinkInstance;


                            if (dvDecisionMonitors.Count > 1)
                            {
                                Trace.WriteLine(string.Format("{0} DecisionMonitor instances found, only 1 returned. Key from document: {1}",dvDecisionMonitors.Count, oDecisionMakingWFLinkInstance.MainItem.ItemKey));
                            }
                        }
                    }
                    else
                    {
                        Trace.WriteLine("Could not get decision monitor activity instance. GetVisibleWorkflowLinkInstances returned null or zero rows");
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }

            return diDecisionMakingWFLinkInstance;
        }

        internal void HandleDecisionMonitorActivity(IDecisionMakingWFLinkInstance oDecisionMakingWFLinkInstance)
        {
            try
            {
                if (oDecisionMakingWFLinkInstance != null
                    && oDecisionMakingWFLinkInstance.MainItem != null)
                {
                    DataSet dsAllLinks = oDecisionMakingWFLinkInstance.WorkflowInstance.GetVisibleWorkflowLinkInstances(false);
                    if (dsAllLinks != null && dsAllLinks.Tables.Count > 0 && dsAllLinks.Tables[0].Rows.Count > 0)
                    {
                        DataView dvActiveDecisionMonitors = dsAllLinks.Tables[0].DefaultView;
                        // Only monitors whose MARK is 'Actief' are taken; a monitor with any other
                        // MARK is left alone.
                        dvActiveDecisionMonitors.RowFilter = Const.C_ITEM_COLUMN_ITEMTYPE_KEY2 + " = 'DECISIONFINALMONITOR' AND " + Const.C_ITEM_COLUMN_MARK + " = 'Actief'";
                        if (dvActiveDecisionMonitors != null && dvActiveDecisionMonitors.Count > 0)
                        {
                            foreach (DataRowView row in dvActiveDecisionMonitors)
                            {
                                IDornenoItemWFLinkInstance diWFLinkInstance = DornenoItem.DornenoItem.GetIDornenoItemFromKey(DornenoGlobal.ConvertNullAndTrim(row[Const.C_ITEM_COLUMN_ITEM_KEY]), m_App, DornenoItemType.WORKFLOWLINKINSTANCE) as IDornenoItemWFLinkInstance;
                                // Keys that no longer resolve to an existing item are skipped
                                // without a trace. Each handled monitor is committed on its own,
                                // so an exception mid-loop leaves the earlier ones handled.
                                if ( diWFLinkInstance != null && diWFLinkInstance.Exists)
                                {
                                    diWFLinkInstance.UpdateItemDataRowForHandling();
                                    diWFLinkInstance.Commit();
                                    Trace.WriteLine(string.Format("Handled DM monitor '{0}'", diWFLinkInstance.ItemKey));
                                }
                            }
                        }
                    }
                    else
                    {
                        Trace.WriteLine("Cannot handle decision monitor activity. GetVisibleWorkflowLinkInstances returned null or zero rows");
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }
    }
}
