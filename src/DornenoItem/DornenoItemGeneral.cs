using Dorneno.DornenoApp;

namespace Dorneno.DornenoItem
{
    /// <summary>
    /// An item of a type without a class of its own.
    /// </summary>
    public class DornenoItemGeneral : DornenoItem
    {
        /// <summary>
        /// Creates the item object of a key.
        /// </summary>
        public DornenoItemGeneral(string sItemKey = null, App application = null)
            : base(sItemKey, application)
        {
        }

        /// <summary>
        /// The item exists, deleted or not.
        /// </summary>
        public bool ExistsOrDeleted
        {
            get { return ItemDataRow != null; }
        }
    }
}
