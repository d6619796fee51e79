using System.Collections.Concurrent;

namespace Dorneno.DornenoApp.Cache
{
    /// <summary>
    /// The in-memory cache of an application object.
    /// </summary>
    public class InMemoryCache : IInMemoryCache
    {
        private readonly ConcurrentDictionary<string, object> m_Values = new ConcurrentDictionary<string, object>();

        /// <summary>The cached value; null when it is not cached. Setting null removes it.</summary>
        public object this[string sKey]
        {
            get
            {
                object oValue;
                return m_Values.TryGetValue(sKey, out oValue) ? oValue : null;
            }
            set
            {
                Add(sKey, value);
            }
        }

        /// <summary>Caches the value, replacing what the key held.</summary>
        public void Add(string sKey, object oValue)
        {
            if (oValue == null)
            {
                Remove(sKey);
                return;
            }
            m_Values[sKey] = oValue;
        }

        /// <summary>Removes the value.</summary>
        public void Remove(string sKey)
        {
            object oValue;
            m_Values.TryRemove(sKey, out oValue);
        }
    }
}
