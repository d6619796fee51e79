using Dorneno.DornenoItems;

namespace Dorneno.DornenoItem
{
    /// <summary>
    /// An activity of a decision-making workflow; the activity itself is
    /// <see cref="ODecisionMakingWFLinkInstance"/>.
    /// </summary>
    public class DecisionMakingWFLinkInstance : ODecisionMakingWFLinkInstance
    {
        /// <summary>
        /// Creates an empty activity object.
        /// </summary>
        public DecisionMakingWFLinkInstance()
        {
        }
    }
}
