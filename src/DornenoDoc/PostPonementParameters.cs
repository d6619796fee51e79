using System;

namespace Dorneno.DornenoDoc
{
    /// <summary>
    /// How an activity is postponed.
    /// </summary>
    public class PostPonementParameters
    {
        /// <summary>
        /// Why the activity is postponed.
        /// </summary>
        public string Reason { get; set; }

        /// <summary>
        /// When the postponement is expected to end.
        /// </summary>
        public DateTime ExpectedEndDate { get; set; }

        /// <summary>
        /// The activity is resumed automatically at the expected end date.
        /// </summary>
        public bool AutoResume { get; set; }

        /// <summary>
        /// The due dates are not moved.
        /// </summary>
        public bool DoNotUpdateDueDate { get; set; }
    }
}
