using Dorneno.DornenoItems;

namespace Dorneno.DornenoItem
{
    /// <summary>
    /// An action link instance (activity); the activity itself is
    /// <see cref="ODornenoItemActionLinkInstance"/>.
    /// </summary>
    public class DornenoItemActionLinkInstance : ODornenoItemActionLinkInstance
    {
        /// <summary>
        /// Creates an empty action link instance object.
        /// </summary>
        public DornenoItemActionLinkInstance()
        {
        }
    }
}
