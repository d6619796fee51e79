using System.Collections.Generic;

namespace Dorneno.Search.Entities
{
    /// <summary>
    /// An item to add to, update in or delete from the search index.
    /// </summary>
    public class IndexItemObject
    {
        /// <summary>
        /// Key of the item.
        /// </summary>
        public string ItemKey { get; set; }

        /// <summary>
        /// Item type of the item.
        /// </summary>
        public string ItemType { get; set; }

        /// <summary>
        /// Key of the main item (for an activity, the item its workflow runs on).
        /// </summary>
        public string MainItemKey { get; set; }

        /// <summary>
        /// The child records of the item are indexed too.
        /// </summary>
        public bool IndexChildRecords { get; set; }

        /// <summary>
        /// Key of the book of the item (its parent).
        /// </summary>
        public string ContainerKey { get; set; }

        /// <summary>
        /// Keys of the books the item is pending in (for an activity: its action books).
        /// </summary>
        public List<string> PendingItemContainerKeys { get; set; }
    }
}
