using Dorneno.DornenoApp;
using Dorneno.DornenoItem;

namespace Dorneno.Ztc.ComputerActions
{
    /// <summary>
    /// The computer actions of the ZTC. Its public methods are the computer actions; the
    /// computer-action step finds them by name.
    /// </summary>
    public class ZtcComputerAction : IZtcComputerAction
    {
        /// <summary>
        /// Creates the ZTC computer actions of an application.
        /// </summary>
        public ZtcComputerAction(App application)
        {
        }

        /// <inheritdoc/>
        /// <remarks>No computer action of this class reads the context, so it is not kept.</remarks>
        public void SetWorkflowContext(IDornenoItem diMainItem, IDornenoItemComputerActionLinkInstance computerActionLinkInstance)
        {
        }
    }
}
