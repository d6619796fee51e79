namespace Dorneno.DornenoDoc.Ztc
{
    /// <summary>
    /// A case type of the ZTC (case type catalogue).
    /// </summary>
    public class CaseType
    {
        /// <summary>
        /// Name of the customer the case type is of.
        /// </summary>
        public string CustomerName { get; set; }

        /// <summary>
        /// Cases of this type may be extended.
        /// </summary>
        public bool Extensible { get; set; }

        /// <summary>
        /// Cases of this type run without a workflow.
        /// </summary>
        public bool SkipWorkflow { get; set; }

        /// <summary>
        /// The statuses of the case type.
        /// </summary>
        public CaseTypeStatusses CaseTypeStatusses { get; set; }

        /// <summary>
        /// The results of the case type.
        /// </summary>
        public CaseTypeResults CaseTypeResults { get; set; }

        /// <summary>
        /// The document types of the case type.
        /// </summary>
        public CaseTypeDocuments CaseTypeDocuments { get; set; }
    }

    /// <summary>
    /// A status of a case type.
    /// </summary>
    public class CaseTypeStatus
    {
        /// <summary>
        /// Id (item key) of the status.
        /// </summary>
        public string StatusId { get; set; }

        /// <summary>
        /// Description of the status.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Position of the status in the order of the statuses.
        /// </summary>
        public int Sequence { get; set; }

        /// <summary>
        /// The initiator is informed when the case reaches the status.
        /// </summary>
        public bool InformInitiator { get; set; }

        /// <summary>
        /// Id of the role that handles the case in this status.
        /// </summary>
        public string HandlingRoleId { get; set; }

        /// <summary>
        /// The action that handles the case in this status.
        /// </summary>
        public string HandleAction { get; set; }

        /// <summary>
        /// The role a rejected case goes back to.
        /// </summary>
        public string RejectionTo { get; set; }
    }

    /// <summary>
    /// The statuses of a case type.
    /// </summary>
    public class CaseTypeStatusses
    {
        /// <summary>
        /// The statuses, in their order.
        /// </summary>
        public CaseTypeStatus[] Statusses { get; set; }
    }

    /// <summary>
    /// The results (outcomes) of a case type.
    /// </summary>
    public class CaseTypeResults
    {
        /// <summary>
        /// Descriptions of the results.
        /// </summary>
        public string[] Results { get; set; }
    }

    /// <summary>
    /// A document type of a case type.
    /// </summary>
    public class CaseTypeDocument
    {
        /// <summary>
        /// The data of the document type.
        /// </summary>
        public CaseTypeDocumentData CaseTypeDocumentData { get; set; }
    }

    /// <summary>
    /// The data of a document type of a case type.
    /// </summary>
    public class CaseTypeDocumentData
    {
        /// <summary>
        /// Description of the document type.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Generic description of the document type, shown in the header of its PDF.
        /// </summary>
        public string GenericDescription { get; set; }
    }

    /// <summary>
    /// The document types of a case type.
    /// </summary>
    public class CaseTypeDocuments
    {
        /// <summary>
        /// The document types.
        /// </summary>
        public CaseTypeDocument[] CaseTypeDocument { get; set; }
    }
}
