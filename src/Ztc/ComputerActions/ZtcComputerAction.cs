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
        private App m_App;
        private IDornenoItem m_diMainItem;
        private IDornenoItemComputerActionLinkInstance m_ComputerActionLinkInstance;

        /// <summary>
        /// Creates the ZTC computer actions of an application.
        /// </summary>
        public ZtcComputerAction(App application)
        {
            m_App = application;
        }

        /// <inheritdoc/>
        public void SetWorkflowContext(IDornenoItem diMainItem, IDornenoItemComputerActionLinkInstance computerActionLinkInstance)
        {
            m_diMainItem = diMainItem;
            m_ComputerActionLinkInstance = computerActionLinkInstance;
        }
    }
}
