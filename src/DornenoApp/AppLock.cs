using System;

namespace Dorneno.DornenoApp
{
    /// <summary>
    /// The locks, sequences and counts of an application in DORNENO_LOCK.
    /// </summary>
    public class AppLock : IAppLock
    {
        private App m_App;

        /// <summary>
        /// Creates the locks of an application.
        /// </summary>
        public AppLock(App app)
        {
            m_App = app;
        }

        /// <inheritdoc/>
        public void SetNextSequence(string sParentKey, string sItemType, int iMinimum)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <inheritdoc/>
        public void DecrementLockValue(string sParentKey, string sItemType, string sLockName, long iSequence)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <inheritdoc/>
        public void UpdateActionBookLockOnDelete(string sKeys, string sItemType, DateTime dtDeleteDate)
        {
            throw new NotImplementedException("issue #4");
        }
    }
}
