using System;

namespace Dorneno.DornenoApp
{
    /// <summary>
    /// Locks, sequences and counts of the application (<see cref="App.Lock"/>), kept in
    /// DORNENO_LOCK.
    /// </summary>
    public interface IAppLock
    {
        /// <summary>
        /// Makes sure the next sequence number of the children of a type below a parent is at
        /// least iMinimum.
        /// </summary>
        void SetNextSequence(string sParentKey, string sItemType, int iMinimum);

        /// <summary>
        /// Lowers the lock value (count) of the children of a type below a parent, after the child
        /// with sequence iSequence was removed.
        /// </summary>
        void DecrementLockValue(string sParentKey, string sItemType, string sLockName, long iSequence);

        /// <summary>
        /// Updates the counts of the action books of the deleted items (an encoded comma list of
        /// keys) of a type.
        /// </summary>
        void UpdateActionBookLockOnDelete(string sKeys, string sItemType, DateTime dtDeleteDate);
    }
}
