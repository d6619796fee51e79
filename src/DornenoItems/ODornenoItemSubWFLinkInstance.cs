/*
 * Starts a sub-workflow when this link instance is created. CreateLinks finds the workflow related
 * to the parent link by SUBWORKFLOW, sets its type to the main item's type, and adds an instance
 * of it to the main item. It relates that instance back to this link instance and stores this link
 * instance's key in the new instance's TEXT8. The end link instance later reads that TEXT8 to find
 * the workflow to continue in. GetNextLinksForInstance returns null, so flow does not advance
 * directly from this link.
 */
using System;
using Dorneno.DornenoDoc;
using Dorneno.DornenoItem;
using Dorneno.DornenoApp;
using static Dorneno.DornenoApp.WorkFlow;

using Db = Dorneno.DornenoApp.Db;
namespace Dorneno.DornenoItems
{
    /// <summary>
    /// ODornenoItemSubWFLinkInstance is a retail class of type Dorneno.DornenoItem.DornenoItemSubWFLinkInstance
    /// </summary>
    [Obsolete("Direct usage of this class is not allowed. Please use DecisionLinkInstance instead.")]
    public class ODornenoItemSubWFLinkInstance : ODornenoItemWFLinkInstance, IDornenoItemSubWFLinkInstance
    {
        #region "Constructor/Initialise"

        /// <summary>
        /// Constructor
        /// </summary>
        public ODornenoItemSubWFLinkInstance()
            : base()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="sItemKey">Key of item</param>
        public ODornenoItemSubWFLinkInstance(string sItemKey)
            : this(sItemKey, null)
        {
        }

        /// <summary>
        /// Constructor including app
        /// </summary>
        /// <param name="sItemKey">Item key</param>
        /// <param name="app">The app</param>
        public ODornenoItemSubWFLinkInstance(string sItemKey, App app)
            : base(sItemKey, app)
        {
        }

        #endregion

        public override void CreateLinks(string sWFInstanceKey, string sSourceItem)
        {
            base.CreateLinks(sWFInstanceKey, sSourceItem);
            string sSubWorkflow = GetSubWorkflow();
            DornenoItemWorkFlow itemSubFlow = new DornenoItemWorkFlow(sSubWorkflow, this.Application);
            // The LinkType argument only serves the constructor; the call relates the parent link
            // to the sub-workflow.
            new DornenoItemWFLink(ParentItem, LinkType.Unknown, this.Application).LinkItemByKey(sSubWorkflow, "SUBWORKFLOW", false);
            // The type is set before AddInstanceToItem, so the new instance is built with the main
            // item's type.
            itemSubFlow.WorkflowType = this.Application.Item.GetItemType(this.MainItemKey);
            IDornenoItemWFInstance itemSubInstance = itemSubFlow.AddInstanceToItem(this.MainItem);
            itemSubInstance.LinkItemByKey(base.ItemKey, "SUBWFINSTANCE", true);
            // The trimmed key is stored so the end link instance's lookup can match it against
            // ITEMREL child keys.
            Application.DataConn.SqlExec("UPDATE ITEM SET TEXT8=" + Application.DataConn.SqlEncode(base.ItemKey.Trim()) + " WHERE ITEM_KEY=" + Application.DataConn.SqlEncode(itemSubInstance.ItemKey));
        }

        private string GetSubWorkflow()
        {
            string sSql = "SELECT CHILD_KEY FROM ITEMREL WHERE PARENT_KEY=" + Application.DataConn.SqlEncode(this.ParentItem) + " AND CHILD_TYPE='WORKFLOW' AND RELTYPE_KEY='SUBWORKFLOW'";
            // Only the first matching child is used, so if a link has several SUBWORKFLOW
            // relations, the rest are ignored.
            return Application.DataConn.SqlFirstString(sSql, Db.Index.PK11);
        }

        public override string[] GetNextLinksForInstance()
        {
            return null;
        }

        public override Dorneno.DornenoApp.WorkFlow.LinkType LinkInstanceType
        {
            get { return LinkType.Unknown; }
        }
    }
}
