namespace Dorneno.DornenoItem
{
    /// <summary>
    /// Creates the item object of the class that implements an item interface; derived
    /// factories (such as the workflow items' <see cref="Dorneno.DornenoItems.WfItemFactory"/>)
    /// give the classes.
    /// </summary>
    public abstract class ItemFactory
    {
        /// <summary>
        /// A new object of the class that implements the interface of that name, or null.
        /// </summary>
        public IDornenoItem CreateItemInstance(string sInterfaceName)
        {
            return GetItemInstance(sInterfaceName);
        }

        /// <summary>
        /// A new object of the class that implements the interface of that name, or null when
        /// the factory has no class for it.
        /// </summary>
        protected abstract IDornenoItem GetItemInstance(string sType);
    }
}
