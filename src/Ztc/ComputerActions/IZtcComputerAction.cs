using Dorneno.DornenoItem;

namespace Dorneno.Ztc.ComputerActions
{
    /// <summary>
    /// A class of computer actions of the ZTC (/ZtcComputerActions.asmx), called by reflection.
    /// </summary>
    public interface IZtcComputerAction
    {
        /// <summary>
        /// Tells the computer actions which main item and which computer-action step they run for.
        /// </summary>
        void SetWorkflowContext(IDornenoItem diMainItem, IDornenoItemComputerActionLinkInstance computerActionLinkInstance);
    }
}
