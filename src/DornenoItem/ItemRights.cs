namespace Dorneno.DornenoItem
{
    /// <summary>
    /// The rights of the current user on an item: every user may view an item that exists and
    /// edit it while it is not processed.
    /// </summary>
    public class ItemRights
    {
        private IDornenoItem m_diItem;

        /// <summary>
        /// Creates the rights on an item.
        /// </summary>
        public ItemRights(IDornenoItem diItem)
        {
            m_diItem = diItem;
        }

        /// <summary>
        /// The user may see the item: it exists (and is not deleted).
        /// </summary>
        public bool MayView
        {
            get { return m_diItem.Exists; }
        }

        /// <summary>
        /// The user may change the item: it exists and is not processed.
        /// </summary>
        public bool MayEdit
        {
            get { return MayView && !m_diItem.IsProcessed; }
        }
    }
}
