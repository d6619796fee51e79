using Dorneno.DornenoApp;
using Dorneno.DornenoItems;

namespace Dorneno.DornenoItem
{
    /// <summary>
    /// A workflow link (WORKFLOWLINK item); the link itself is <see cref="ODornenoItemWFLink"/>.
    /// </summary>
    public class DornenoItemWFLink : ODornenoItemWFLink
    {
        /// <summary>
        /// Creates an empty workflow link object.
        /// </summary>
        public DornenoItemWFLink()
        {
        }

        /// <summary>
        /// Creates the workflow link object of a key.
        /// </summary>
        public DornenoItemWFLink(string sItemKey, App application)
            : base(sItemKey, application)
        {
        }

        /// <summary>
        /// Creates the workflow link object of a key with a known link type.
        /// </summary>
        public DornenoItemWFLink(string sItemKey, WorkFlow.LinkType linkType, App application)
            : base(sItemKey, linkType, application)
        {
        }
    }
}
