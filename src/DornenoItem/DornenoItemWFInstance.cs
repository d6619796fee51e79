using Dorneno.DornenoApp;
using Dorneno.DornenoItems;

namespace Dorneno.DornenoItem
{
    /// <summary>
    /// A workflow instance (WORKFLOWINSTANCE item); the instance itself is
    /// <see cref="ODornenoItemWFInstance"/>.
    /// </summary>
    public class DornenoItemWFInstance : ODornenoItemWFInstance
    {
        /// <summary>
        /// Creates the workflow instance object of a key.
        /// </summary>
        public DornenoItemWFInstance(string sWorkflowInstanceKey, App app)
            : base(sWorkflowInstanceKey, app)
        {
        }
    }
}
