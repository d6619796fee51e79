using System;
using System.Data;

using Dorneno.DornenoApp;
using Dorneno.DornenoApp.Db;
using static Dorneno.DornenoApp.WorkFlow;
using Dorneno.DornenoDoc;
using Dorneno.DornenoItem;

namespace Dorneno.DornenoItems
{
	/// <summary>
	/// Workflow link instance of type Collect; it completes only when every non-informative
	/// incoming branch of the workflow instance has a processed or handled link instance.
	/// </summary>
	public class ODornenoItemCollectLinkInstance : ODornenoItemWFLinkInstance, IDornenoItemCollectLinkInstance
	{
       
		public ODornenoItemCollectLinkInstance()
		{
		}
		
		public ODornenoItemCollectLinkInstance(string sItemKey)
				: this(sItemKey, null)
		{
		}
		
        public ODornenoItemCollectLinkInstance(string sItemKey, App app)
            : base(sItemKey, app)
        {
        }

		public override WorkFlow.LinkType LinkInstanceType
		{
			get
			{
				return WorkFlow.LinkType.Collect;
			}
		}
		

        // called by the workflow if enabled
        public bool IsCollectorCompleted()
        {
            return (this.CanHandle(false, false));
        }

        /// <summary>
        /// Returns true when every incoming branch is handled. With no incoming relations at all it
        /// stays true, and any exception is only traced and leaves the last value of bRet.
        /// bCheckForRollback limits relations to undeleted ones and skips the decision outcome
        /// check; bSave is not read here.
        /// </summary>
        private bool CanHandle(bool bCheckForRollback, bool bSave)
        {
            bool bRet = true;
            
            string sQuery = String.Empty;
            try
            {
                sQuery = "SELECT PARENT_KEY, PARENT_TYPE " +
                    "FROM ITEMREL " +
                    "WHERE CHILD_KEY = " + Application.DataConn.SqlEncode(WorkflowLink.ItemKey) + " AND PARENT_TYPE IN ('WORKFLOWLINK', 'DECISION')";
                
                if (bCheckForRollback)
                {
                    sQuery += " AND ITEMREL_DELETED IS NULL";
                }

                DataSet data = new DataSet();
                Application.DataConn.SqlQuery(sQuery, data, "ITEM", Index.ITEM_REL_CHILD_KEY_IDX);

                if (data != null && data.Tables.Count > 0 &&
                    data.Tables["ITEM"].Rows.Count > 0)
                {
                    //Probably only 1 record is present
                    //but old signatures could have multiple records
                    string sLinkQuery = "SELECT PARENT_KEY " +
                        "FROM ITEMREL " +
                        "WHERE CHILD_KEY = {0} AND PARENT_TYPE = 'WORKFLOWLINK'";
                    
                    if (bCheckForRollback)
                    {
                        sLinkQuery += " AND ITEMREL_DELETED IS NULL";
                    }


                    foreach (DataRow row in data.Tables["ITEM"].Rows)
                    {
                        string sLinkKey = DornenoGlobal.ConvertNullAndTrim(row["PARENT_KEY"]);
                        string sParentType = DornenoGlobal.ConvertNullAndTrim(row["PARENT_TYPE"]);
                        string sDecisionItemKey = String.Empty;
                        // A DECISION parent means a signature collect: the real incoming link is
                        // found through the decision's own WORKFLOWLINK parent.
                        bool bIsDecision = String.Compare(sParentType, "DECISION", true) == 0;

                        /// So signature, the collect belongs to a decision
                        if (bIsDecision)
                        {
                            sDecisionItemKey = sLinkKey;
                            // When the decision has no WORKFLOWLINK parent, this is empty and the
                            // action lookup below runs with an empty key.
                            sLinkKey = Application.DataConn.SqlFirstString(String.Format(sLinkQuery, Application.DataConn.SqlEncode(sLinkKey)), Index.ITEM_REL_CHILD_KEY_IDX);
                        }

					    // No informative link needed!
                        string sActionCode = this.Application.WorkFlow.GetActionCodeForLink(sLinkKey);
					    // Informative actions never block the collector, so their branches are
					    // skipped and leave bRet unchanged.
					    if (!this.Application.WorkFlow.IsInformativeAction(sActionCode))
					    {
    		
                            // Select all LinkInstances of this Collector for this WorkflowInstance, that lead to the
                            // link the token is on
                            sQuery = "SELECT ITEM_KEY, MARK, PROCESSED " +
                                "FROM ITEM, ITEMREL " +
                                "WHERE ITEM_KEY=CHILD_KEY AND PARENT_KEY=" + Application.DataConn.SqlEncode(WorkflowInstanceKey) + " AND " +
                                "CHILD_TYPE='WORKFLOWLINKINSTANCE' AND " +
                                "IT_PARENT_KEY=" + Application.DataConn.SqlEncode(sLinkKey) + " AND " +
                                "ITEMTYPE_KEY='WORKFLOWLINKINSTANCE' AND " +
                                "ITEM_DELETED IS NULL AND ITEMREL_DELETED IS NULL AND ";


						    // Added the following statement so initialisation of the first collect, which
						    // might be initialised some seconds _after_ the first link goes, won't
						    // complete the workflow
                            string sWhere = "DATE2 >= " + Application.DataConn.DateToSql(DornenoGlobal.TimestampToDate(this.Timestamp).AddSeconds(-10), true);
      
						    // Added the following statement for the case this link is the only branch within the current action
						    // that doesn't have a handler link yet (still busy). If the sSignatureLinkKey (action link key) is the
						    // first in a series within the action, then there is a thinkable situation that you want the collector
						    // to be completed. In that case, we have to check whether the new link instance has started at the
						    // same timestamp as the first link instance in that series
						    int nSequence = Application.DataConn.SqlFirstNum("SELECT SEQUENCE FROM ITEMREL WHERE PARENT_TYPE='WORKFLOWINSTANCE' AND " +
							    "CHILD_KEY=" + Application.DataConn.SqlEncode(ItemKey) + " AND ITEMREL_DELETED IS NULL", Index.ITEM_REL_CHILD_KEY_IDX);
						    // With sequence n greater than 1, the instance at sequence n-1 is also
						    // accepted whatever its date, so a predecessor started before the
						    // window can still satisfy this branch.
						    if (nSequence > 1)
						    {
							    sWhere = "(" + sWhere + " OR SEQUENCE=" + (nSequence - 1).ToString() + ")";
						    }

						    sQuery += sWhere;
      
                            DataSet dsCollector = new DataSet();
                            this.Application.DataConn.SqlQuery(sQuery, dsCollector, "ITEM", Index.ITEM_REL_PARENT_KEY_IDX_COMP);
       
                            // A branch with no qualifying link instance means the collector cannot
                            // complete, and the remaining branches are not checked.
                            if (dsCollector == null || (dsCollector != null && dsCollector.Tables.Count == 0 ||
                                dsCollector.Tables["ITEM"].Rows.Count == 0))
                            {
                                bRet = false;
                                break;
                            }
                            else
                            {
                                // The first row decides. A row that is neither processed nor
                                // translated to "AFGEHANDELD" fails the branch at once. Processed
                                // rows that fail the decision path check are skipped until one
                                // passes.
                                bRet = false;
                                foreach (DataRow rowLinkInstance in dsCollector.Tables["ITEM"].Rows)
                                {
                                    bool bProcessed = DornenoGlobal.ConvertNullToBool(rowLinkInstance["PROCESSED"]);
                                    string sStatus = this.Application.WorkFlow.TranslateStatus(DornenoGlobal.ConvertNullAndTrim(rowLinkInstance["MARK"]));
								    if (bProcessed || String.Compare(sStatus, "AFGEHANDELD", true) == 0)
								    {
                                        // Extra check when handling: only if the valid link instance comes from the path the current token came
                                        // from it must lead to the handled collector
                                        if (bCheckForRollback)
                                        {
                                            bRet = true;
                                        }
                                        else
                                        {
                                            string sLinkInstanceKey = DornenoGlobal.ConvertNullAndTrim(rowLinkInstance["ITEM_KEY"]);
                                            if(bIsDecision)
                                            {
                                                bRet = LeadsToCollector(sDecisionItemKey, sLinkInstanceKey);
                                            }
                                            else
                                            {
                                                bRet = true;
                                            }
										}
                                        
                                        if (!bRet)
                                        {
                                            continue;
                                        }
                                        break;
                                    }
                                    else
                                    {
                                        bRet = false;
                                        break;
                                    }
                                }
                                // One failed branch is enough to stop, so the whole result is
                                // false.
                                if (!bRet)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.ToString());
            }

            return bRet;
        }

        /// <summary>
        /// True only when the decision link instance exists, its outcome check passes, and, if an
        /// outcome is present, the link instance key appears in this item's workflow path.
        /// </summary>
        private bool LeadsToCollector(string sDecisionItemKey, string sDecisionLIKey)
        {
            bool bRet = false;

            try
            {
                ODornenoItemDecisionLinkInstance oDecisionLinkInstance = new ODornenoItemDecisionLinkInstance(sDecisionLIKey, Application);
                if (oDecisionLinkInstance.Exists)
                {
                    //Also check the out come
                    bool bOutComePresent = false;
                    DornenoItemGeneral decInstance = new DornenoItemGeneral(sDecisionItemKey, this.Application);
                    if (decInstance.ExistsOrDeleted)
                    {
                        // When no outcome is present, the result of CheckOutComeFromDataRow stands
                        // without the path check.
                        bRet = oDecisionLinkInstance.CheckOutComeFromDataRow(decInstance.ItemDataRow, out bOutComePresent);

                        if (bRet && bOutComePresent)
                        {
                            // The path is a comma list. Spaces are removed and a comma is put
                            // around both sides, so a key only matches a whole element. For
                            // example, "A1, B2" becomes ",A1,B2,", which contains ",B2," but not
                            // ",B,".
                            bRet = ("," + this.Application.WorkFlow.GetPath(this.ItemDataRow).Replace(" ", String.Empty) + ",").IndexOf("," + sDecisionLIKey + ",") >= 0;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex);
            }
            return bRet;
        }

		public override void Commit()
		{
            // The handling fields are set only when all branches are complete. The commit itself
            // always runs.
            if (this.CanHandle(false, true))
            {
                this.UpdateItemDataRowForHandling();
            }
			base.Commit();
		}

        protected override void Handle(string sWFInstanceKey)
        {
            base.Handle(sWFInstanceKey);
        }

        protected override bool RollbackIsPossible(string sWFLKeyBeingRollbacked)
        {
            bool bRet = false;
            try
            {
                // The collector check is made only when the base class already allows the
                // rollback. Failures are traced and count as not possible.
                bRet = base.RollbackIsPossible(sWFLKeyBeingRollbacked);
                if (bRet)
                {
                    bRet = this.CanHandle(true, true);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex);
            }
            return bRet;
        }

        /// <summary>
        /// Counts the undeleted link instances of this workflow instance whose parent item matches
        /// this item's parent. It returns 0 when either key is empty or the query fails.
        /// </summary>
        private int GetCollectorLinkInstanceCount()
        {
            int nRet = 0;
            try
            {
                if (ParentItem.Length > 0 && WorkflowInstanceKey.Length > 0)
                {
                    string sQueryCount = String.Empty;
                    sQueryCount = "SELECT COUNT(*) FROM ITEM, ITEMREL WHERE " +
                        "ITEM_KEY=CHILD_KEY AND " +
                        "PARENT_KEY=" + Application.DataConn.SqlEncode(WorkflowInstanceKey) + " AND " +
                        "CHILD_TYPE='WORKFLOWLINKINSTANCE' AND " +
                        "IT_PARENT_KEY=" + Application.DataConn.SqlEncode(this.ParentItem) + " AND " +
                        "ITEMTYPE_KEY='WORKFLOWLINKINSTANCE' AND " +
                        "ITEM_DELETED IS NULL AND ITEMREL_DELETED IS NULL";
                    nRet = Application.DataConn.SqlFirstNum(sQueryCount, Index.ITEM_REL_PARENT_KEY_IDX_COMP);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex);
            }
            return nRet;
        }


	}
}
