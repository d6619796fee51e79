/*
 * Keeps, per parent key and item type, a sequence counter and a live-record count in DORNENO_LOCK
 * rows, all through the application's data connection. SetNextSequence reserves the next sequence
 * and raises the count. DecrementLockValue takes one reservation back.
 * UpdateActionBookLockOnDelete lowers the counts of action books after items are deleted and drops
 * their cached pending counts.
 */
using System;
using System.Data;
using Dorneno.DornenoDoc;

namespace Dorneno.DornenoApp
{
    /// <summary>
    /// The locks, sequences and counts of an application in DORNENO_LOCK.
    /// </summary>
    public class AppLock : IAppLock
    {
        /// <summary>
        /// The application whose data connection and expiring cache every method uses.
        /// </summary>
        private App m_App;

        /// <summary>
        /// Creates the locks of an application.
        /// </summary>
        public AppLock(App app)
        {
            m_App = app;
        }

        /// <inheritdoc/>
        public long SetNextSequence(string sParentKey, string sItemType, int iMinimum)
        {
            // One statement reserves the sequence; LAST_INSERT_ID(x) hands it back on this
            // connection whether the row is new or updated.
            return m_App.DataConn.SqlFirstNum("INSERT INTO DORNENO_LOCK (ITEM_KEY, CHILD_TYPE, RECORDCOUNT, LOCKVALUE)"
                + " SELECT @parent, @type, COUNT(CASE WHEN ITEM_DELETED IS NULL THEN 1 END) + 1, LAST_INSERT_ID(GREATEST(COALESCE(MAX(IT_SEQUENCE), 0) + 1, @minimum))"
                + " FROM ITEM WHERE IT_PARENT_KEY=@parent AND ITEMTYPE_KEY=@type"
                + " ON DUPLICATE KEY UPDATE RECORDCOUNT=COALESCE(RECORDCOUNT, 0) + 1, LOCKVALUE=LAST_INSERT_ID(GREATEST(COALESCE(LOCKVALUE, 0) + 1, @minimum));"
                + " SELECT LAST_INSERT_ID()", Db.Index.A1_IX, "@parent", sParentKey, "@type", sItemType, "@minimum", iMinimum);
        }

        /// <inheritdoc/>
        public void DecrementLockValue(string sParentKey, string sItemType, string sLockName, long iSequence)
        {
            // RECORDCOUNT is floored at 0. LOCKVALUE drops only when iSequence is the latest one
            // handed out, so a later sequence is never handed out twice: with LOCKVALUE 7,
            // sequence 7 gives 6, and sequence 5 leaves 7.
            m_App.DataConn.SqlExec("UPDATE DORNENO_LOCK SET RECORDCOUNT=GREATEST(COALESCE(RECORDCOUNT, 0) - 1, 0),"
                + " LOCKVALUE=CASE WHEN LOCKVALUE=@sequence THEN LOCKVALUE - 1 ELSE LOCKVALUE END"
                + " WHERE ITEM_KEY=@parent AND CHILD_TYPE=@type", Db.Index.A1_IX, "@sequence", iSequence, "@parent", sParentKey, "@type", sItemType);
        }

        /// <inheritdoc/>
        public void UpdateActionBookLockOnDelete(string sKeys, string sItemType, DateTime dtDeleteDate)
        {
            // Counts, per action book (parent key starting "AB_"; the escaped underscore is
            // literal in LIKE), the relations deleted at exactly dtDeleteDate. sKeys goes into the
            // IN list as it stands, so it must already be a valid SQL list.
            DataTable dtBooks = m_App.DataConn.GetDataTable("SELECT PARENT_KEY, COUNT(*) AS CNT FROM ITEMREL WHERE CHILD_KEY IN (" + sKeys + ") AND CHILD_TYPE=@type"
                + " AND PARENT_KEY LIKE 'AB\\_%' AND ITEMREL_DELETED=@deleted GROUP BY PARENT_KEY", Db.Index.A1_IX, "BOOKS", "@type", sItemType, "@deleted", dtDeleteDate);
            foreach (DataRow drBook in dtBooks.Rows)
            {
                string sBookKey = DornenoGlobal.ConvertNullAndTrim(drBook["PARENT_KEY"]);
                // Lowers the book's count by the number of its items deleted, floored at 0: with
                // RECORDCOUNT 3 and CNT 5, the result is 0.
                m_App.DataConn.SqlExec("UPDATE DORNENO_LOCK SET RECORDCOUNT=GREATEST(COALESCE(RECORDCOUNT, 0) - @count, 0) WHERE ITEM_KEY=@book AND CHILD_TYPE=@type", Db.Index.A1_IX,
                    "@count", DornenoGlobal.ConvertNullToInt32(drBook["CNT"]), "@book", sBookKey, "@type", sItemType);
                // Without this, CommonWeb would keep adding to the stale cached count instead of
                // rereading RECORDCOUNT.
                m_App.Cache.ExpiringCache.Remove("PENDINGITEMCOUNT_" + sBookKey);
            }
        }
    }
}
