using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;

namespace Dorneno.DornenoItem
{
    /// <summary>
    /// An action (ACTION item below '&lt;TYPE&gt;ACTION'): what an activity of a workflow does,
    /// its name in SUBJECT1.
    /// </summary>
    public class DornenoItemAction : DornenoItem, IDornenoItemAction
    {
        /// <summary>
        /// Creates the action object of a key.
        /// </summary>
        public DornenoItemAction(string sItemKey = null, App application = null)
            : base(sItemKey, application)
        {
        }

        /// <summary>
        /// Description of the action: its name (SUBJECT1).
        /// </summary>
        public string Description
        {
            get { return ItemDataRow == null ? string.Empty : DornenoGlobal.ConvertNullAndTrim(ItemDataRow["SUBJECT1"]); }
        }
    }
}
