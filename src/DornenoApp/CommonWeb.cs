using System;
using Dorneno.DornenoDoc;

namespace Dorneno.DornenoApp
{
    /// <summary>
    /// Counts of the action books that the web application shows: the number of activities in a
    /// book, cached under PENDINGITEMCOUNT_&lt;book key&gt; in the expiring cache and kept as
    /// RECORDCOUNT of the book's DORNENO_LOCK row (CHILD_TYPE 'WORKFLOWLINKINSTANCE').
    /// </summary>
    public static class CommonWeb
    {
        private const string C_COUNT_CACHE_PREFIX = "PENDINGITEMCOUNT_";

        /// <summary>
        /// Stores the number of activities in an action book as counted in the database.
        /// </summary>
        public static void SetActionBookCount(App app, string sActiveBookKey, int iDbCount)
        {
            app.Cache.ExpiringCache[C_COUNT_CACHE_PREFIX + sActiveBookKey] = iDbCount;
            app.DataConn.SqlExec("INSERT INTO DORNENO_LOCK (ITEM_KEY, CHILD_TYPE, RECORDCOUNT, LOCKVALUE) VALUES (@book, 'WORKFLOWLINKINSTANCE', @count, 0)"
                + " ON DUPLICATE KEY UPDATE RECORDCOUNT=@count", Db.Index.A1_IX, "@book", sActiveBookKey, "@count", iDbCount);
        }

        /// <summary>
        /// Adds iIncrement to the count of pending items of a book (not below 0), the cached count
        /// or else the one in DORNENO_LOCK.
        /// </summary>
        /// <returns>The new count; -1 when the book has no count yet.</returns>
        public static int UpdateCachedPendingItemsCount(App application, string sBookKey, int iIncrement)
        {
            object oCount = application.Cache.ExpiringCache[C_COUNT_CACHE_PREFIX + sBookKey];
            if (oCount == null)
            {
                oCount = application.DataConn.SqlFirstRow("SELECT RECORDCOUNT FROM DORNENO_LOCK WHERE ITEM_KEY=@book"
                    + " AND CHILD_TYPE='WORKFLOWLINKINSTANCE' AND RECORDCOUNT IS NOT NULL", Db.Index.A1_IX, "@book", sBookKey)?["RECORDCOUNT"];
                if (oCount == null)
                {
                    return -1;
                }
            }
            int iCount = Math.Max(0, DornenoGlobal.ConvertNullToInt32(oCount) + iIncrement);
            SetActionBookCount(application, sBookKey, iCount);
            return iCount;
        }
    }
}
