using System;
using Dorneno.DornenoItem;

namespace Dorneno.DornenoDoc.Ztc
{
    /// <summary>
    /// What the ZTC says of an item: its case type.
    /// </summary>
    public class ZtcCaseTypeInfo
    {
        /// <summary>
        /// The case type.
        /// </summary>
        public CaseType CaseType { get; set; }
    }

    /// <summary>
    /// Access to the ZTC (case type catalogue).
    /// </summary>
    public static class ZtcCommon
    {
        /// <summary>
        /// The case type information of the metadata item of a book, or of an item; null when
        /// it has no case type.
        /// </summary>
        public static ZtcCaseTypeInfo GetZtcCaseTypeInfo(IDornenoItem diMetaDataItem)
        {
            throw new NotImplementedException("issue #9");
        }
    }
}
