// Stand-in for the external search engine service (the index of activities outside the
// program) that the application's ExternalSearchEngineServiceClient talks to over HTTP: a small
// HTTP server on 127.0.0.1, at the URL of the setting ExternalSearchEngineUrl, that keeps the
// items POSTed to <url>items in memory, drops those POSTed to <url>items/delete, and answers
// <url>booksearch from the items it keeps. The tests start it (SearchEngineServer.Start).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;

namespace Dorneno.Stubs
{
    /// <summary>
    /// An item in the index.
    /// </summary>
    public class IndexedItem
    {
        /// <summary>Key of the item.</summary>
        public string ItemKey { get; set; }

        /// <summary>Item type of the item.</summary>
        public string ItemType { get; set; }

        /// <summary>Key of the main item.</summary>
        public string MainItemKey { get; set; }

        /// <summary>Key of the book of the item.</summary>
        public string ContainerKey { get; set; }

        /// <summary>Keys of the books the item is pending in.</summary>
        public List<string> PendingItemContainerKeys { get; set; }
    }

    /// <summary>
    /// A request to delete an item.
    /// </summary>
    public class DeleteRequest
    {
        /// <summary>The item.</summary>
        public IndexedItem Item { get; set; }

        /// <summary>The items whose main item it is go too.</summary>
        public bool DeleteChildRecords { get; set; }
    }

    /// <summary>
    /// A search for the items of books.
    /// </summary>
    public class BookSearch
    {
        /// <summary>A '|' list of book keys.</summary>
        public string BookKey { get; set; }

        /// <summary>Match the books the items are pending in, not their own book.</summary>
        public bool SearchInPendingItemContainerKeys { get; set; }

        /// <summary>Number of results to return; -1 for all.</summary>
        public int Take { get; set; }
    }

    /// <summary>
    /// One item found.
    /// </summary>
    public class BookSearchHit
    {
        /// <summary>Key of the item.</summary>
        public string ItemKey { get; set; }
    }

    /// <summary>
    /// The answer to a <see cref="BookSearch"/>.
    /// </summary>
    public class BookSearchAnswer
    {
        /// <summary>Number of items found.</summary>
        public int TotalRecords { get; set; }

        /// <summary>The items returned.</summary>
        public List<BookSearchHit> SearchResult { get; set; }
    }

    /// <summary>
    /// The search engine: an HTTP server that keeps the items it is given.
    /// </summary>
    public class SearchEngineServer
    {
        private static readonly Dictionary<string, SearchEngineServer> s_Servers = new Dictionary<string, SearchEngineServer>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, IndexedItem> m_Items = new Dictionary<string, IndexedItem>(StringComparer.OrdinalIgnoreCase);
        private readonly HttpListener m_Listener = new HttpListener();

        private SearchEngineServer(string sUrl)
        {
            m_Listener.Prefixes.Add(sUrl.TrimEnd('/') + "/");
            m_Listener.Start();
            Thread thread = new Thread(Listen);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// The server at the URL, started when it is not running yet in this process.
        /// </summary>
        public static SearchEngineServer Start(string sUrl)
        {
            lock (s_Servers)
            {
                SearchEngineServer server;
                if (!s_Servers.TryGetValue(sUrl, out server))
                {
                    server = new SearchEngineServer(sUrl);
                    s_Servers[sUrl] = server;
                }
                return server;
            }
        }

        /// <summary>
        /// The item of the key in the index; null when it is not there.
        /// </summary>
        public IndexedItem this[string sItemKey]
        {
            get
            {
                lock (m_Items)
                {
                    IndexedItem item;
                    return m_Items.TryGetValue(sItemKey, out item) ? item : null;
                }
            }
        }

        private void Listen()
        {
            while (m_Listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = m_Listener.GetContext();
                }
                catch (HttpListenerException)
                {
                    return;
                }
                try
                {
                    string sAnswer = Handle(context.Request.Url.AbsolutePath.TrimEnd('/'), context.Request.InputStream);
                    byte[] abAnswer = Encoding.UTF8.GetBytes(sAnswer);
                    context.Response.ContentType = "application/json; charset=utf-8";
                    context.Response.ContentLength64 = abAnswer.Length;
                    context.Response.OutputStream.Write(abAnswer, 0, abAnswer.Length);
                }
                catch (Exception e)
                {
                    context.Response.StatusCode = 500;
                    Console.Error.WriteLine(e);
                }
                context.Response.Close();
            }
        }

        private string Handle(string sPath, Stream body)
        {
            lock (m_Items)
            {
                if (sPath.EndsWith("/items/delete", StringComparison.OrdinalIgnoreCase))
                {
                    DeleteRequest request = Read<DeleteRequest>(body);
                    m_Items.Remove(request.Item.ItemKey);
                    if (request.DeleteChildRecords)
                    {
                        foreach (string sKey in m_Items.Values.Where(i => string.Compare(i.MainItemKey, request.Item.ItemKey, true) == 0).Select(i => i.ItemKey).ToList())
                        {
                            m_Items.Remove(sKey);
                        }
                    }
                    return "{}";
                }
                if (sPath.EndsWith("/items", StringComparison.OrdinalIgnoreCase))
                {
                    IndexedItem item = Read<IndexedItem>(body);
                    m_Items[item.ItemKey] = item;
                    return "{}";
                }
                if (sPath.EndsWith("/booksearch", StringComparison.OrdinalIgnoreCase))
                {
                    BookSearch search = Read<BookSearch>(body);
                    HashSet<string> books = new HashSet<string>((search.BookKey ?? string.Empty).Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
                    List<IndexedItem> found = m_Items.Values.Where(i => search.SearchInPendingItemContainerKeys
                        ? (i.PendingItemContainerKeys ?? new List<string>()).Any(b => books.Contains(b))
                        : books.Contains(i.ContainerKey ?? string.Empty)).OrderBy(i => i.ItemKey).ToList();
                    BookSearchAnswer answer = new BookSearchAnswer();
                    answer.TotalRecords = found.Count;
                    answer.SearchResult = found.Take(search.Take < 0 ? found.Count : search.Take).Select(i => new BookSearchHit { ItemKey = i.ItemKey }).ToList();
                    return Write(answer);
                }
                throw new InvalidOperationException("Unknown request " + sPath);
            }
        }

        private static T Read<T>(Stream body)
        {
            return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(body);
        }

        private static string Write<T>(T value)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }
}
