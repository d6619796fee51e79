using System.Collections;
using System.Collections.Generic;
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
    /// One check of a checklist instance: a &lt;check&gt; element of the &lt;checklist&gt; node
    /// (name, optional and sql attributes, its text as content), whose state it keeps in the
    /// attributes checked="1" and empty="1".
    /// </summary>
    public class DornenoCheckInstance : IDornenoCheckInstance
    {
        private XmlElement m_xeCheck;

        /// <summary>
        /// Creates the check of a &lt;check&gt; element.
        /// </summary>
        public DornenoCheckInstance(XmlElement xeCheck)
        {
            m_xeCheck = xeCheck;
        }

        /// <summary>
        /// The name of the check.
        /// </summary>
        public string Name
        {
            get { return m_xeCheck.GetAttribute("name"); }
        }

        /// <summary>
        /// The condition on the main item's row under which the check is ticked automatically;
        /// empty for a check that is ticked by hand.
        /// </summary>
        public string Condition
        {
            get { return m_xeCheck.GetAttribute("sql"); }
        }

        /// <summary>
        /// The check is ticked.
        /// </summary>
        public bool Checked
        {
            get { return m_xeCheck.GetAttribute("checked") == "1"; }
            set { m_xeCheck.SetAttribute("checked", value ? "1" : "0"); }
        }

        /// <summary>
        /// The check is marked as empty (not applicable).
        /// </summary>
        public bool CheckEmpty
        {
            get { return m_xeCheck.GetAttribute("empty") == "1"; }
            set { m_xeCheck.SetAttribute("empty", value ? "1" : "0"); }
        }

        /// <summary>
        /// The check need not be ticked for the checklist to be accepted.
        /// </summary>
        public bool IsOptional
        {
            get { return m_xeCheck.GetAttribute("optional") == "1"; }
            set { m_xeCheck.SetAttribute("optional", value ? "1" : "0"); }
        }
    }

    /// <summary>
    /// The checklist of a checklist decision: its checks (the &lt;checklist&gt; node of the
    /// decision's XML) and their outcome.
    /// </summary>
    public class DornenoChecklistInstance : IEnumerable
    {
        /// <summary>The outcome of a checklist whose checks are all accepted (stored in Dutch).</summary>
        public const string C_OUTCOME_ACCEPTED = "Geaccepteerd";

        /// <summary>The outcome of a checklist whose checks are not all accepted (stored in Dutch).</summary>
        public const string C_OUTCOME_REJECTED = "Geweigerd";

        private XmlNode m_xnChecklist;
        private IDornenoItemDecisionLinkInstance m_DecisionLinkInstance;

        /// <summary>
        /// Creates the checklist of a decision from its &lt;checklist&gt; node.
        /// </summary>
        public DornenoChecklistInstance(XmlNode xnChecklist, App application, IDornenoItemDecisionLinkInstance decisionLinkInstance)
        {
            m_xnChecklist = xnChecklist;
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
        /// All checks that are not optional are ticked or marked empty.
        /// </summary>
        public bool AllCheckAccepted
        {
            get
            {
                foreach (DornenoCheckInstance check in Checks)
                {
                    if (!check.IsOptional && !check.Checked && !check.CheckEmpty)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// The check of a name; null when there is none.
        /// </summary>
        public IDornenoCheckInstance this[string sCheckName]
        {
            get
            {
                foreach (DornenoCheckInstance check in Checks)
                {
                    if (string.Compare(check.Name, sCheckName, true) == 0)
                    {
                        return check;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Ticks the checks that are evaluated automatically (those with a condition) and whose
        /// condition holds for the main item of the decision.
        /// </summary>
        public void EvaluateAutoChecks()
        {
            Dorneno.DornenoItems.ODornenoItemDecisionLinkInstance decisionLinkInstance = m_DecisionLinkInstance as Dorneno.DornenoItems.ODornenoItemDecisionLinkInstance;
            foreach (DornenoCheckInstance check in Checks)
            {
                if (check.Condition.Length > 0 && decisionLinkInstance != null && decisionLinkInstance.CompliesWithSQL(check.Condition))
                {
                    check.Checked = true;
                }
            }
        }

        /// <summary>
        /// Unticks all checks, and clears their empty marks.
        /// </summary>
        public void UnCheckAll()
        {
            foreach (DornenoCheckInstance check in Checks)
            {
                check.Checked = false;
                check.CheckEmpty = false;
            }
        }

        /// <summary>
        /// The outcome of the checklist: <see cref="C_OUTCOME_ACCEPTED"/> when all checks are
        /// accepted, else <see cref="C_OUTCOME_REJECTED"/>.
        /// </summary>
        public string OutCome()
        {
            return AllCheckAccepted ? C_OUTCOME_ACCEPTED : C_OUTCOME_REJECTED;
        }

        /// <summary>
        /// Sets the checklist back when its decision is rolled back; bKeepChecks keeps the ticks.
        /// </summary>
        public void Rollback(bool bKeepChecks)
        {
            if (!bKeepChecks)
            {
                UnCheckAll();
            }
        }

        /// <summary>
        /// Enumerates the <see cref="DornenoCheckInstance"/>s.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return Checks.GetEnumerator();
        }

        /// <summary>
        /// The checks, in their order.
        /// </summary>
        private List<DornenoCheckInstance> Checks
        {
            get
            {
                List<DornenoCheckInstance> lstChecks = new List<DornenoCheckInstance>();
                if (m_xnChecklist != null)
                {
                    foreach (XmlNode xnCheck in m_xnChecklist.ChildNodes)
                    {
                        if (xnCheck is XmlElement && string.Compare(xnCheck.Name, "check", true) == 0)
                        {
                            lstChecks.Add(new DornenoCheckInstance((XmlElement)xnCheck));
                        }
                    }
                }
                return lstChecks;
            }
        }
    }
}
