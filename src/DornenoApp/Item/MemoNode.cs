namespace Dorneno.DornenoApp.Item
{
    /// <summary>
    /// Nodes of the XML memo of an item.
    /// </summary>
    public enum MemoNode
    {
        /// <summary>The memo text (HTML or plain text) of the item.</summary>
        MemoData = 0,
        /// <summary>The path of a link instance: the links passed.</summary>
        Path,
        /// <summary>The computer-action (webcall) definition of a workflow link.</summary>
        WEBCALL,
        /// <summary>The calculation action of a workflow link.</summary>
        xmlLinkCalculationAction,
        /// <summary>The memo as stored by the OLE DB layer.</summary>
        OLEDB_MEMO
    }
}
