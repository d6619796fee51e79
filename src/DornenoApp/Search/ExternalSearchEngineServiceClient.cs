using System;
using Dorneno.Search.Configuration;
using Dorneno.Search.Entities;

namespace Dorneno.DornenoApp.Search
{
    /// <summary>
    /// The application's client of the external search engine.
    /// </summary>
    public class ExternalSearchEngineServiceClient : IExternalSearchEngineServiceClient
    {
        private App m_App;

        /// <summary>
        /// Creates the search engine client of an application.
        /// </summary>
        public ExternalSearchEngineServiceClient(App app)
        {
            m_App = app;
            Settings = new SearchEngineSettings();
        }

        /// <summary>
        /// Where the search engine is.
        /// </summary>
        public SearchEngineSettings Settings { get; set; }

        /// <inheritdoc/>
        public void AddOrUpdateItem(IndexItemObject itemObject)
        {
            throw new NotImplementedException("issue #9");
        }

        /// <inheritdoc/>
        public void DeleteItem(IndexItemObject itemObject, bool bDeleteChildRecords)
        {
            throw new NotImplementedException("issue #9");
        }

        /// <inheritdoc/>
        public BookSearchResult BookSearch(BookSearchRequest bookSearchRequest)
        {
            throw new NotImplementedException("issue #9");
        }
    }
}
