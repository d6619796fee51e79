namespace Dorneno.DornenoApp.Cache
{
    /// <summary>
    /// The caches of an application object.
    /// </summary>
    public class AppCache : IAppCache
    {
        /// <summary>
        /// The caches of the application with the given id; expiring entries live the given minutes without use.
        /// </summary>
        public AppCache(string sAppId, int iSlidingMinutes)
        {
            ExpiringCache = new ExpiringCache(sAppId, iSlidingMinutes);
            InMemoryCache = new InMemoryCache();
        }

        /// <summary>Entries that expire.</summary>
        public IExpiringCache ExpiringCache { get; private set; }

        /// <summary>Entries kept for the life of the application object.</summary>
        public IInMemoryCache InMemoryCache { get; private set; }
    }
}
