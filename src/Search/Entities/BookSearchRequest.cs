namespace Dorneno.Search.Entities
{
    /// <summary>
    /// A search for the items of one or more books.
    /// </summary>
    public class BookSearchRequest
    {
        /// <summary>
        /// Key of the book, or a '|' list of book keys.
        /// </summary>
        public string BookKey { get; set; }

        /// <summary>
        /// The book keys are matched against the books an activity is pending in.
        /// </summary>
        public bool SearchInPendingItemContainerKeys { get; set; }

        /// <summary>
        /// Number of results to return; -1 for all.
        /// </summary>
        public int Take { get; set; }
    }
}
