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
    }
}
