/*
 * Closes a workflow instance when its end link is reached. CreateLinks saves this link instance
 * and then runs Handle. Handle stamps DATE3 on the workflow instance and passes any configured
 * result to the main item and to the parent decision link instance. If the workflow reports every
 * other instance of the main item as handled and no active workflow links remain, it marks the
 * main item processed. GetNextLinksForInstance finds where to continue only when the workflow
 * instance row has BOL2 set.
 */
using System;
using System.Data;
using Dorneno.DornenoDoc;
using Dorneno.DornenoItem;
using Dorneno.DornenoApp;
using static Dorneno.DornenoApp.WorkFlow;

namespace Dorneno.DornenoItems
{
	/// <summary>
	/// ODornenoItemEndLinkInstance is a retail class of type Dorneno.DornenoItem.DornenoItemEndLinkInstance
	/// </summary>
	public class ODornenoItemEndLinkInstance : ODornenoItemWFLinkInstance, IDornenoItemEndLinkInstance
	{
		#region "Constructor/Initialise"

		/// <summary>
		/// Constructor
		/// </summary>
		public ODornenoItemEndLinkInstance() : base()
		{ 
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="sItemKey">Key of item</param>
		public ODornenoItemEndLinkInstance(string sItemKey): this(sItemKey, null) 
		{ 
		}

		/// <summary>
		/// Constructor including app
		/// </summary>
		/// <param name="sItemKey">Item key</param>
		/// <param name="app">The app</param>
		public ODornenoItemEndLinkInstance(string sItemKey, App app) : base(sItemKey, app)
		{
		}

		#endregion

		#region "Public Methods"

		/// <summary>
		/// Handling fields are refreshed before the base commit so they are saved with it. A
		/// failure is traced and passed on to the caller.
		/// </summary>
		public override void Commit()
		{
			try
			{
				// Handling fields must be in the row before the base commit, so they are saved
				// together with it.
				UpdateItemDataRowForHandling();
				base.Commit();
			}
			catch (System.Exception e)
			{
				System.Diagnostics.Trace.Write(e);
				// The exception is rethrown unchanged after tracing.
				throw;
			}
		}

		#endregion

		#region "Protected Members"

		protected override void Handle(string sWFInstanceKey)
		{
			DornenoDate dtDate= new DornenoDate(System.DateTime.Now);
			// The base handling runs first, and the DATE3 stamp follows it.
			base.Handle (sWFInstanceKey);
			// Writes the current time straight to the workflow instance row, not to this link
			// instance's row.
			Application.DataConn.SqlExec("UPDATE ITEM SET DATE3=" + Application.DataConn.DateToSql(System.DateTime.Now, true) + " WHERE ITEM_KEY=" + Application.DataConn.SqlEncode(sWFInstanceKey));
			// The return value is ignored, and its errors are traced inside it, so Handle
			// continues even if passing the result on fails.
			HandleLinkedWFLinkInstance();
			if (Application.WorkFlow.AllWFInstanceExceptCurrentAreHandled(this.MainItemKey, sWFInstanceKey))
			{
				if (this.MainItem == null)
				{
					// MainItem may not be loaded yet, and the next check dereferences it.
					this.MainItem = DornenoItem.DornenoItem.GetIDornenoItemFromExpiringCache(this.MainItemKey, this.Application, null);
				}
				if (!this.Application.WorkFlow.HasActiveWorkflowLinks(this.MainItem.ItemKey, true))
				{
					this.MainItem.SetItemAsProcessed(true);
				}
			}
		}

		private bool HandleLinkedWFLinkInstance()
		{
			bool bReturn = false;
			try
			{
				string sWFResultTablevalueKey = this.WorkflowLink.ResultTableValueKey;
				// An empty key means the link has no result, so the main item is left unchanged.
				if (sWFResultTablevalueKey.Length > 0)
				{
					UpdateMainItemFromTableValueKey(sWFResultTablevalueKey);
					bReturn = true;
				}
				// Looks up the link instance this workflow instance hangs under through the
				// SUBWORKFLOWINSTANCE relation, and gets an empty key when there is none.
				string sDecisionInstKey = Application.Item.GetRelParentKey(this.WorkflowInstanceKey, "WORKFLOWLINKINSTANCE", "SUBWORKFLOWINSTANCE");
				if (sDecisionInstKey.Length > 0)
				{
					// If the cached item is not a decision link instance, the cast throws and the
					// catch below returns the current flag.
					IDornenoItemDecisionLinkInstance itemDLInstance = (IDornenoItemDecisionLinkInstance)DornenoItem.DornenoItem.GetIDornenoItemFromExpiringCache(sDecisionInstKey, this.Application, "WORKFLOWLINKINSTANCE");
					if (itemDLInstance != null && itemDLInstance.Exists)
					{
						// With no result value, the decision link instance still gets an empty
						// result and is marked.
						string sResult = string.Empty;
						if (sWFResultTablevalueKey.Length > 0)
						{
							 // The result text is TEXT1 of the TABLECON item the result key points
							 // to.
							 sResult = DornenoGlobal.ConvertNullAndTrim(DornenoItem.DornenoItem.GetIDornenoItemFromExpiringCache(sWFResultTablevalueKey, this.Application, "TABLECON").ItemDataRow["TEXT1"]);
						}
						itemDLInstance.DecisionResult = sResult;
						itemDLInstance.ItemDataRow["MARK"] = "Afgehandeld";
						itemDLInstance.Commit();
						bReturn = true;
					}
				}
			} 
			catch (System.Exception e)
			{
				System.Diagnostics.Trace.WriteLine(e);
			}
			return bReturn;
		}

		public override void CreateLinks(string sWFInstanceKey, string sSourceItem)
		{
			base.CreateLinks (sWFInstanceKey, sSourceItem);
			// The instance row is saved before Handle runs its direct SQL update and its
			// completion checks.
			Commit();
			Handle(sWFInstanceKey);
		}

		public override string[] GetNextLinksForInstance()
		{
			// if processing has started from a decision link instance
			string sSql = "SELECT ITEM_KEY, BOL2, TEXT8 FROM ITEM, ITEMREL WHERE ITEM_KEY = PARENT_KEY AND PARENT_TYPE='WORKFLOWINSTANCE' AND CHILD_KEY=" + Application.DataConn.SqlEncode(ItemKey);
			DataRow drWfInstance = Application.DataConn.SqlFirstRow(sSql);
			if (DornenoGlobal.ConvertNullToBool(drWfInstance["BOL2"]))
			{
				// TEXT8 of the workflow instance holds the key of the link instance that started
				// it. The first join goes from that key to its workflow link (R2), and the second
				// from the link to its workflow (R1).
				sSql = "SELECT R1.PARENT_KEY FROM ITEMREL R1, ITEMREL R2 WHERE R1.PARENT_TYPE='WORKFLOW' AND R1.CHILD_KEY=R2.PARENT_KEY"
					+ " AND R2.PARENT_TYPE='WORKFLOWLINK' AND R2.CHILD_KEY=" + Application.DataConn.SqlEncode(DornenoGlobal.ConvertNullAndTrim(drWfInstance["TEXT8"]));
				string sWorkFlowKey = Application.DataConn.SqlFirstString(sSql);
				return Application.WorkFlow.GetNextLinksForLink(ParentItem, sWorkFlowKey);
			}
			// Null means there is no next link to follow.
			return null;
		}

		#endregion

		public override Dorneno.DornenoApp.WorkFlow.LinkType LinkInstanceType
		{
			get { return Dorneno.DornenoApp.WorkFlow.LinkType.End; }
		}
	}
}
