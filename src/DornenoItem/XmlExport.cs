using System;
using System.Xml;

namespace Dorneno.DornenoItem
{
    /// <summary>
    /// An item, with its relations and files, as XML, and back.
    /// </summary>
    public class XmlExport
    {
        /// <summary>
        /// What an export holds.
        /// </summary>
        [Flags]
        public enum ExportObjects
        {
            /// <summary>The fields of the item.</summary>
            Content = 1,
            /// <summary>The relations of the item.</summary>
            Xrefs = 2,
            /// <summary>The files of the item.</summary>
            BinaryData = 4
        }

        private IDornenoItem m_diItem;

        /// <summary>
        /// Creates the export of an item.
        /// </summary>
        public XmlExport(IDornenoItem diItem)
        {
            m_diItem = diItem;
        }

        /// <summary>
        /// The item as XML.
        /// </summary>
        public string Export(ExportObjects eExportObjects)
        {
            throw new NotImplementedException("issue #3");
        }

        /// <summary>
        /// Imports items from XML.
        /// </summary>
        /// <returns>0 when the import succeeded, else an error code.</returns>
        public int Import(XmlDocument xmlDoc)
        {
            throw new NotImplementedException("issue #3");
        }
    }
}
