using System;

namespace Dorneno.DornenoApp
{
    /// <summary>
    /// Locks, sequences and counts of the application (<see cref="App.Lock"/>), kept in
    /// DORNENO_LOCK: one row per parent (ITEM_KEY: an item or an action book) and child item type
    /// (CHILD_TYPE), with the number of children (RECORDCOUNT) and the highest sequence given to
    /// a child (LOCKVALUE).
    /// </summary>
    public interface IAppLock
    {
        /// <summary>
        /// Gives the next sequence (IT_SEQUENCE) for a new child of a type below a parent: one more
        /// than the last one given (the first time: than the highest IT_SEQUENCE of the children
        /// that exist), and at least iMinimum. The children count goes up by one.
        /// </summary>
        /// <returns>The sequence.</returns>
        long SetNextSequence(string sParentKey, string sItemType, int iMinimum);

        /// <summary>
        /// Lowers the count of the children of a type below a parent after the child with sequence
        /// iSequence was removed; when that was the last sequence given, it is given again.
        /// sLockName names another lock than the sequence; the code passes none.
        /// </summary>
        void DecrementLockValue(string sParentKey, string sItemType, string sLockName, long iSequence);

        /// <summary>
        /// Lowers the counts of the action books (AB_*) that held the items (an encoded comma list
        /// of keys) of a type deleted at dtDeleteDate, and drops their cached counts.
        /// </summary>
        void UpdateActionBookLockOnDelete(string sKeys, string sItemType, DateTime dtDeleteDate);
    }
}
