namespace Dorneno.DornenoApp.Cache
{
    /// <summary>
    /// A cache of values kept for the life of the application object.
    /// </summary>
    public interface IInMemoryCache
    {
        /// <summary>The cached value; null when it is not cached.</summary>
        object this[string sKey] { get; set; }

        /// <summary>Caches the value, replacing what the key held.</summary>
        void Add(string sKey, object oValue);

        /// <summary>Removes the value.</summary>
        void Remove(string sKey);
    }
}
