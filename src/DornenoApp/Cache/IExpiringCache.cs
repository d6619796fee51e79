using System;
using System.Web.Caching;

namespace Dorneno.DornenoApp.Cache
{
    /// <summary>
    /// A cache whose entries expire: after a sliding period without use, or as the caller says.
    /// </summary>
    public interface IExpiringCache
    {
        /// <summary>The cached value; null when it is not (or no longer) cached. Setting null removes it.</summary>
        object this[string sKey] { get; set; }

        /// <summary>Caches the value with the default sliding expiration.</summary>
        void Insert(string sKey, object oValue);

        /// <summary>Caches the value with the given dependencies and expiration.</summary>
        void Insert(string sKey, object oValue, CacheDependency dependencies, DateTime dtAbsoluteExpiration, TimeSpan tsSlidingExpiration);

        /// <summary>Removes the value.</summary>
        void Remove(string sKey);
    }
}
