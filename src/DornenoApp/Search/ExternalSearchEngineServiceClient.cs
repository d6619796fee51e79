using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Text;
using Dorneno.DornenoDoc;
using Dorneno.Search.Configuration;
using Dorneno.Search.Entities;
using Newtonsoft.Json;

namespace Dorneno.DornenoApp.Search
{
    /// <summary>
    /// The application's client of the external search engine, a service reached over HTTP at
    /// <see cref="Config.ExternalSearchEngineUrl"/>: it POSTs JSON to &lt;url&gt;items (add or
    /// update an item), &lt;url&gt;items/delete and &lt;url&gt;booksearch (answered with a
    /// <see cref="BookSearchResult"/>). An item is sent with its book and the books it is
    /// pending in, read from the database.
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
            Settings.ServiceUrl = app.Config.ExternalSearchEngineUrl;
        }

        /// <summary>
        /// Where the search engine is.
        /// </summary>
        public SearchEngineSettings Settings { get; set; }

        /// <inheritdoc/>
        public void AddOrUpdateItem(IndexItemObject itemObject)
        {
            if (itemObject.ContainerKey == null)
            {
                itemObject.ContainerKey = m_App.DataConn.SqlFirstString("SELECT IT_PARENT_KEY FROM ITEM WHERE ITEM_KEY=@key", Db.Index.A1_IX, "@key", itemObject.ItemKey);
            }
            if (itemObject.PendingItemContainerKeys == null)
            {
                itemObject.PendingItemContainerKeys = new List<string>();
                DataTable dtBooks = m_App.DataConn.GetDataTable("SELECT PARENT_KEY FROM ITEMREL WHERE CHILD_KEY=@key"
                    + " AND PARENT_TYPE='CONTAINER' AND ITEMREL_DELETED IS NULL", Db.Index.ItemRel, "ITEMREL", "@key", itemObject.ItemKey);
                foreach (DataRow dr in dtBooks.Rows)
                {
                    itemObject.PendingItemContainerKeys.Add(DornenoGlobal.ConvertNullAndTrim(dr["PARENT_KEY"]));
                }
            }
            Post("items", itemObject);
        }

        /// <inheritdoc/>
        public void DeleteItem(IndexItemObject itemObject, bool bDeleteChildRecords)
        {
            Post("items/delete", new Dictionary<string, object> { { "Item", itemObject }, { "DeleteChildRecords", bDeleteChildRecords } });
        }

        /// <inheritdoc/>
        public BookSearchResult BookSearch(BookSearchRequest bookSearchRequest)
        {
            return JsonConvert.DeserializeObject<BookSearchResult>(Post("booksearch", bookSearchRequest));
        }

        /// <summary>
        /// POSTs the object as JSON to the path below the service URL.
        /// </summary>
        /// <returns>The body of the answer.</returns>
        private string Post(string sPath, object oBody)
        {
            string sUrl = Settings.ServiceUrl.TrimEnd('/') + "/" + sPath;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(sUrl);
            request.Method = "POST";
            request.ContentType = "application/json; charset=utf-8";
            request.Timeout = Settings.TimeoutSeconds * 1000;
            byte[] abBody = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(oBody));
            request.ContentLength = abBody.Length;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(abBody, 0, abBody.Length);
            }
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
