namespace Dorneno.Search.Entities
{
    /// <summary>
    /// Client of the external search engine that indexes the items.
    /// </summary>
    public interface IExternalSearchEngineServiceClient
    {
        /// <summary>
        /// Adds an item to the index or updates it there.
        /// </summary>
        void AddOrUpdateItem(IndexItemObject itemObject);

        /// <summary>
        /// Deletes an item from the index; bDeleteChildRecords deletes its child records too.
        /// </summary>
        void DeleteItem(IndexItemObject itemObject, bool bDeleteChildRecords);

        /// <summary>
        /// Searches the items of books.
        /// </summary>
        BookSearchResult BookSearch(BookSearchRequest bookSearchRequest);
    }
}
