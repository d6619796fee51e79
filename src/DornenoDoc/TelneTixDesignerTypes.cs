namespace Dorneno.DornenoDoc
{
    /// <summary>
    /// Step types of a workflow in the designer's data set (its NUM1 column). The types of
    /// workflow links keep their NUM1 code; the designer shows some decisions as types of their
    /// own, which are turned back into decisions when the workflow is saved.
    /// </summary>
    public enum WFDocType
    {
        /// <summary>A decision: the workflow link that checklist and sub-workflow steps are saved as (NUM1 1).</summary>
        WF_WORKFLOWLINK = 1,
        /// <summary>A computer action (webcall) (NUM1 9).</summary>
        WF_WEBCALL = 9,
        /// <summary>A checklist, as the designer shows it.</summary>
        WF_CHECKLIST = 101,
        /// <summary>A sub-workflow, as the designer shows it.</summary>
        WF_WORKFLOWINSTANCELINK = 102
    }

    /// <summary>
    /// Orientation of a workflow in the designer (NUM2 of the workflow).
    /// </summary>
    public enum WFOrientation
    {
        /// <summary>Top to bottom.</summary>
        WFVERTICAL = 0,
        /// <summary>Left to right.</summary>
        WFHORIZONTAL = 1
    }

    /// <summary>
    /// Kind of webcall of a computer action (WEBCALL_TYPE of its memo).
    /// </summary>
    public enum WFWEBCALLType
    {
        /// <summary>A SOAP web service.</summary>
        WEBCALLWebService = 0,
        /// <summary>A plain web call.</summary>
        WEBCALLWebsite = 1,
        /// <summary>A checklist action: sets a field of the main item.</summary>
        WEBCALLActionChecklist = 2
    }

    /// <summary>
    /// The server side of the graphical workflow designer, implemented by
    /// <see cref="TelneTixDesigner"/>.
    /// </summary>
    public interface ITelneTixDesigner
    {
    }
}
