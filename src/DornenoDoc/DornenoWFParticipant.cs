namespace Dorneno.DornenoDoc
{
    /// <summary>
    /// A participant of a decision-making workflow.
    /// </summary>
    public class DornenoWFParticipant
    {
        /// <summary>
        /// Kind of participant; its upper-case name is the ITEMTYPE_KEY2 of the participant's
        /// activity.
        /// </summary>
        public enum Type
        {
            /// <summary>The secretary who monitors the board.</summary>
            SecretaryMonitor = 0
        }
    }
}
