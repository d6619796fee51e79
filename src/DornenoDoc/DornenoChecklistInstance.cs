using System;
using System.Collections;
using System.Xml;
using Dorneno.DornenoApp;
using Dorneno.DornenoItem;

namespace Dorneno.DornenoDoc
{
    /// <summary>
    /// One check of a checklist.
    /// </summary>
    public interface IDornenoCheckInstance
    {
        /// <summary>
        /// The check is ticked.
        /// </summary>
        bool Checked { get; set; }

        /// <summary>
        /// The check is marked as empty (not applicable).
        /// </summary>
        bool CheckEmpty { get; set; }
    }

    /// <summary>
    /// One check of a checklist instance.
    /// </summary>
    public class DornenoCheckInstance : IDornenoCheckInstance
    {
        /// <summary>
        /// The check is ticked.
        /// </summary>
        public bool Checked { get; set; }

        /// <summary>
        /// The check is marked as empty (not applicable).
        /// </summary>
        public bool CheckEmpty { get; set; }

        /// <summary>
        /// The check need not be ticked for the checklist to be accepted.
        /// </summary>
        public bool IsOptional { get; set; }
    }

    /// <summary>
    /// The checklist of a checklist decision: its checks (the &lt;checklist&gt; node of the
    /// decision's XML) and their outcome.
    /// </summary>
    public class DornenoChecklistInstance : IEnumerable
    {
        private XmlNode m_xnChecklist;
        private App m_App;
        private IDornenoItemDecisionLinkInstance m_DecisionLinkInstance;

        /// <summary>
        /// Creates the checklist of a decision from its &lt;checklist&gt; node.
        /// </summary>
        public DornenoChecklistInstance(XmlNode xnChecklist, App application, IDornenoItemDecisionLinkInstance decisionLinkInstance)
        {
            m_xnChecklist = xnChecklist;
            m_App = application;
            m_DecisionLinkInstance = decisionLinkInstance;
        }

        /// <summary>
        /// The &lt;checklist&gt; node with the current state of the checks.
        /// </summary>
        public XmlNode ChecklistNode
        {
            get { return m_xnChecklist; }
        }

        /// <summary>
        /// All checks that are not optional are ticked.
        /// </summary>
        public bool AllCheckAccepted
        {
            get { throw new NotImplementedException("issue #5"); }
        }

        /// <summary>
        /// The check of a name; null when there is none.
        /// </summary>
        public IDornenoCheckInstance this[string sCheckName]
        {
            get { throw new NotImplementedException("issue #5"); }
        }

        /// <summary>
        /// Ticks the checks that are evaluated automatically and hold.
        /// </summary>
        public void EvaluateAutoChecks()
        {
            throw new NotImplementedException("issue #5");
        }

        /// <summary>
        /// Unticks all checks.
        /// </summary>
        public void UnCheckAll()
        {
            throw new NotImplementedException("issue #5");
        }

        /// <summary>
        /// The outcome of the checklist.
        /// </summary>
        public string OutCome()
        {
            throw new NotImplementedException("issue #5");
        }

        /// <summary>
        /// Sets the checklist back when its decision is rolled back; bKeepChecks keeps the ticks.
        /// </summary>
        public void Rollback(bool bKeepChecks)
        {
            throw new NotImplementedException("issue #5");
        }

        /// <summary>
        /// Enumerates the <see cref="DornenoCheckInstance"/>s.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            throw new NotImplementedException("issue #5");
        }
    }
}
