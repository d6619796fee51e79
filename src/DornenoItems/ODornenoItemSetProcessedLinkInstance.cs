using System;
using Dorneno.DornenoDoc;
using Dorneno.DornenoItem;
using Dorneno.DornenoApp;
using static Dorneno.DornenoApp.WorkFlow;

namespace Dorneno.DornenoItems
{

	/// <summary>
	/// ODornenoItemSetProcessedLinkInstance is a retail class of type Dorneno.DornenoItem.DornenoItemSetProcessedLinkInstance
	/// </summary>
	public class ODornenoItemSetProcessedLinkInstance : ODornenoItemWFLinkInstance, IDornenoItemSetProcessedLinkInstance
	{
		#region "Constructor/Initialise"

		/// <summary>
		/// Constructor
		/// </summary>
		public ODornenoItemSetProcessedLinkInstance() : base()
		{ 
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="sItemKey">Key of item</param>
		public ODornenoItemSetProcessedLinkInstance(string sItemKey): this(sItemKey, null) 
		{ 
		}

		/// <summary>
		/// Constructor including app
		/// </summary>
		/// <param name="sItemKey">Item key</param>
		/// <param name="app">The app</param>
		public ODornenoItemSetProcessedLinkInstance(string sItemKey, App app) : base(sItemKey, app)
		{
		}

		#endregion

		#region "Protected Methods"

		/// <summary>
		/// Marks the case processed before base handling runs; base handling comes after that call
		/// so the processed state is already set when it runs.
		/// </summary>
		protected override void Handle(string sWFInstanceKey)
		{
			DornenoDate dtDate = new DornenoDate(System.DateTime.Now);
			// Stamps the workflow instance's DATE3 with the handling time.
			Application.DataConn.SqlExec("UPDATE ITEM SET DATE3=" + Application.DataConn.DateToSql(System.DateTime.Now, true) + " WHERE ITEM_KEY=" + Application.DataConn.SqlEncode(sWFInstanceKey));
			if (this.MainItem == null)
			{
				this.MainItem = DornenoItem.DornenoItem.GetIDornenoItemFromExpiringCache(this.MainItemKey, this.Application, null);
			}
			this.MainItem.SetItemAsProcessed(true);
			base.Handle(sWFInstanceKey); // Handle moved to after SetItemAsProcessed, to prevent processing loop... See also WFI-15132
			string sWFResultTablevalueKey = this.WorkflowLink.ResultTableValueKey;
			// An empty result key means the link sets no case fields.
			if (sWFResultTablevalueKey.Length > 0)
			{
				UpdateMainItemFromTableValueKey(sWFResultTablevalueKey);
			}
		}

		#endregion

		#region	"Public Methods"

		/// <summary>
		/// Handling fields are refreshed before the base commit. Unlike the end step, exceptions
		/// here reach the caller.
		/// </summary>
		public override void Commit()
		{
			UpdateItemDataRowForHandling();
			base.Commit();
		}

		#endregion

		public override LinkType LinkInstanceType
		{
			get { return LinkType.Stop; }
		}
	}
}
