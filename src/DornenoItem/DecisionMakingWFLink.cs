using Dorneno.DornenoApp;
using Dorneno.DornenoItems;

namespace Dorneno.DornenoItem
{
    /// <summary>
    /// The routing of a decision-making workflow; the routing itself is
    /// <see cref="ODecisionMakingWFLink"/>.
    /// </summary>
    public class DecisionMakingWFLink : ODecisionMakingWFLink
    {
        /// <summary>
        /// Creates the routing of an application.
        /// </summary>
        public DecisionMakingWFLink(App app = null)
        {
            Application = app;
        }
    }
}
