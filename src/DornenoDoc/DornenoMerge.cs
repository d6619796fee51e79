using System;
using Dorneno.DornenoItem;

namespace Dorneno.DornenoDoc
{
    /// <summary>
    /// Merges the field values of items into the merge fields of a template.
    /// </summary>
    public class DornenoMerge
    {
        private DornenoItemTemplate m_diTemplate;

        /// <summary>
        /// Creates a merge with a template.
        /// </summary>
        public DornenoMerge(DornenoItemTemplate diTemplate)
        {
            m_diTemplate = diTemplate;
        }

        /// <summary>
        /// Key of the role whose related items are merged; null for all.
        /// </summary>
        public string SelectedRoleKey { get; set; }

        /// <summary>
        /// Adds the field values of an item to the merge data.
        /// </summary>
        public void AddItemToMergeData(IDornenoItem diSourceItem)
        {
            throw new NotImplementedException("issue #8");
        }

        /// <summary>
        /// Builds the merge data file.
        /// </summary>
        public void CreateMergeFile()
        {
            throw new NotImplementedException("issue #8");
        }

        /// <summary>
        /// Reads the blocks (repeated parts) of the template.
        /// </summary>
        public void ParseTemplateBlocks()
        {
            throw new NotImplementedException("issue #8");
        }

        /// <summary>
        /// Writes the merged document to a file.
        /// </summary>
        public void Merge(string sTargetFileName)
        {
            throw new NotImplementedException("issue #8");
        }
    }
}
