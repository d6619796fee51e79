using System;

using Dorneno.DornenoApp;
using static Dorneno.DornenoApp.WorkFlow;
using Dorneno.DornenoItem;
using Dorneno.DornenoDoc;

namespace Dorneno.DornenoItems
{
	/// <summary>
	/// Workflow link instance of type Action; on creation it also links itself to the action and
	/// copies the action's description so the link can be found by query.
	/// </summary>
	public class ODornenoItemActionLinkInstance : ODornenoItemWFLinkInstance, IDornenoItemActionLinkInstance
	{
		public ODornenoItemActionLinkInstance(string sItemKey)
			: this(sItemKey, null)
		{
		}
        
        public ODornenoItemActionLinkInstance(string sItemKey, App app)
            : base(sItemKey, app)
        {
        }
		
		public ODornenoItemActionLinkInstance()
        {
            
        }
        
        // Override standard CreateLinks to do some extra stuff
        public override void CreateLinks(string sWFInstanceKey, string sSourceItem)
        {
            // Call standard equipment
            base.CreateLinks(sWFInstanceKey, sSourceItem);

            // Then, set the action direct link to the parent action, so this link is easily
            // found by a query
            string sActionKey = this.Application.WorkFlow.GetActionCodeForLink(this.ParentItem, true);
            // An empty action key means the parent has no action, so neither the action link nor
            // the TEXT7 description is written.
            if (sActionKey.Length > 0)
            {
                LinkItemByKey(sActionKey, "WFINSTANCELINKACTION", false);

                // Write also the actions description in TEXT7; to be able to
                // search hyperlinks (path)
                string sActionDescription = this.Application.DataConn.SqlFirstString("SELECT SUBJECT1 FROM ITEM WHERE ITEM_KEY=" + this.Application.DataConn.SqlEncode(sActionKey));
                // Only the data row is updated here; the value reaches storage when the item is
                // saved.
                this.ItemDataRow["TEXT7"] = sActionDescription;
            }
        }

		public override WorkFlow.LinkType LinkInstanceType
		{
			get
			{
				return IsManual ? WorkFlow.LinkType.Manual : WorkFlow.LinkType.Action;
			}
		}
        
	}
}
