namespace Dorneno.DornenoApp.Cache
{
    /// <summary>
    /// The caches of an application object.
    /// </summary>
    public interface IAppCache
    {
        /// <summary>Entries that expire.</summary>
        IExpiringCache ExpiringCache { get; }

        /// <summary>Entries kept for the life of the application object.</summary>
        IInMemoryCache InMemoryCache { get; }
    }
}
