namespace Dorneno.DornenoApp
{
    /// <summary>
    /// Counts of the pending items (activities) of one day.
    /// </summary>
    public class PendingItemCount
    {
        /// <summary>
        /// Active activities.
        /// </summary>
        public int Active { get; set; }

        /// <summary>
        /// Suspended activities.
        /// </summary>
        public int Suspendend { get; set; }

        /// <summary>
        /// Handled activities.
        /// </summary>
        public int Handled { get; set; }
    }
}
