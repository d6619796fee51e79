using System;
using Dorneno.DornenoApp;
using Dorneno.DornenoItem;

namespace Dorneno.DornenoDoc
{
    /// <summary>
    /// Evaluates the macros of items: math macros, date arithmetic in work days and the macro
    /// values a workflow copies from its main item.
    /// </summary>
    public class DornenoMacro
    {
        private App m_App;

        /// <summary>
        /// Creates the macro processor of an application.
        /// </summary>
        public DornenoMacro(App app)
        {
            m_App = app;
        }

        /// <summary>
        /// Key of the workflow instance that macros refer to.
        /// </summary>
        public string RelWorkflowInstanceKey { get; set; }

        /// <summary>
        /// Key of the link instance that macros refer to.
        /// </summary>
        public string RelWorkflowLinkInstanceKey { get; set; }

        /// <summary>
        /// The last math macro gave a text, not a number.
        /// </summary>
        public bool MathUseStringResult
        {
            get { throw new NotImplementedException("issue #4"); }
        }

        /// <summary>
        /// Sets a variable that macros can use, for example "CA_PATH".
        /// </summary>
        public void SetExtraVariable(string sName, string sValue)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// Evaluates a math macro on an item.
        /// </summary>
        /// <returns>The result as text; dMacroResult gets the number.</returns>
        public string EvalItemMathMacro(string sMacro, IDornenoItem diItem, ref double dMacroResult)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// Adds a number of work days to a date.
        /// </summary>
        public DateTime AddWorkdaysMath(DateTime dtDate, int iDays)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// Copies the macro values of the main item to a new activity; bCommit stores the
        /// activity.
        /// </summary>
        public void CopyMacroValues(IDornenoItem diMainItem, IDornenoItemWFLinkInstance wfLinkInstance, bool bCommit = false)
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// Copies the macro values of the main item to a new manual activity.
        /// </summary>
        public void CopyMacroValues(IDornenoItem diMainItem, DornenoItemActionLinkInstance wfLinkInstance)
        {
            throw new NotImplementedException("issue #4");
        }
    }
}
