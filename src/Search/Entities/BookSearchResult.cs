using System.Collections.Generic;

namespace Dorneno.Search.Entities
{
    /// <summary>
    /// The result of a <see cref="BookSearchRequest"/>.
    /// </summary>
    public class BookSearchResult
    {
        private readonly List<SearchItemResult> m_lstSearchResult = new List<SearchItemResult>();

        /// <summary>
        /// Number of items found; may exceed the results returned.
        /// </summary>
        public int TotalRecords { get; set; }

        /// <summary>
        /// The items returned.
        /// </summary>
        public List<SearchItemResult> SearchResult
        {
            get { return m_lstSearchResult; }
        }
    }
}
