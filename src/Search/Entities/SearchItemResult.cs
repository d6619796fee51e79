namespace Dorneno.Search.Entities
{
    /// <summary>
    /// One item found by the search engine.
    /// </summary>
    public class SearchItemResult
    {
        /// <summary>
        /// Key of the item.
        /// </summary>
        public string ItemKey { get; set; }
    }
}
