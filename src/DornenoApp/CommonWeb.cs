using System;

namespace Dorneno.DornenoApp
{
    /// <summary>
    /// Counts of the action books that the web application shows.
    /// </summary>
    public static class CommonWeb
    {
        /// <summary>
        /// Stores the number of activities in an action book as counted in the database.
        /// </summary>
        public static void SetActionBookCount(App app, string sActiveBookKey, int iDbCount)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// Adds iIncrement to the cached count of pending items of a book.
        /// </summary>
        /// <returns>The new count.</returns>
        public static int UpdateCachedPendingItemsCount(App application, string sBookKey, int iIncrement)
        {
            throw new NotImplementedException("issue #4");
        }
    }
}
