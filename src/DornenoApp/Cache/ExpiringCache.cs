using System;
using System.Web;
using System.Web.Caching;

namespace Dorneno.DornenoApp.Cache
{
    /// <summary>
    /// The expiring cache on System.Web.Caching. The keys are made unique per application object,
    /// so that two App objects in one process never share an entry.
    /// </summary>
    public class ExpiringCache : IExpiringCache
    {
        private readonly System.Web.Caching.Cache m_Cache = HttpRuntime.Cache;
        private readonly string m_sPrefix;
        private readonly TimeSpan m_tsSlidingExpiration;

        /// <summary>
        /// A cache whose entries expire after the given minutes without use.
        /// </summary>
        public ExpiringCache(string sPrefix, int iSlidingMinutes)
        {
            m_sPrefix = sPrefix + "|";
            m_tsSlidingExpiration = TimeSpan.FromMinutes(iSlidingMinutes);
        }

        /// <summary>The cached value; null when it is not (or no longer) cached. Setting null removes it.</summary>
        public object this[string sKey]
        {
            get
            {
                return m_Cache[m_sPrefix + sKey];
            }
            set
            {
                Insert(sKey, value);
            }
        }

        /// <summary>Caches the value with the default sliding expiration.</summary>
        public void Insert(string sKey, object oValue)
        {
            Insert(sKey, oValue, null, System.Web.Caching.Cache.NoAbsoluteExpiration, m_tsSlidingExpiration);
        }

        /// <summary>Caches the value with the given dependencies and expiration.</summary>
        public void Insert(string sKey, object oValue, CacheDependency dependencies, DateTime dtAbsoluteExpiration, TimeSpan tsSlidingExpiration)
        {
            if (oValue == null)
            {
                Remove(sKey);
                return;
            }
            m_Cache.Insert(m_sPrefix + sKey, oValue, dependencies, dtAbsoluteExpiration, tsSlidingExpiration);
        }

        /// <summary>Removes the value.</summary>
        public void Remove(string sKey)
        {
            m_Cache.Remove(m_sPrefix + sKey);
        }
    }
}
