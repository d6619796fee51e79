using System;

namespace Dorneno.DornenoItem
{
    /// <summary>
    /// The rights of the current user on an item.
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
        /// The user may see the item.
        /// </summary>
        public bool MayView
        {
            get { throw new NotImplementedException("issue #4"); }
        }

        /// <summary>
        /// The user may change the item.
        /// </summary>
        public bool MayEdit
        {
            get { throw new NotImplementedException("issue #4"); }
        }
    }
}
