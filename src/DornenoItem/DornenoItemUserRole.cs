namespace Dorneno.DornenoItem
{
    /// <summary>
    /// The item (USRROLE) of a user role.
    /// </summary>
    public class DornenoItemUserRole : DornenoItem, IDornenoItemUserRole
    {
        /// <summary>
        /// Creates an empty user role item object.
        /// </summary>
        public DornenoItemUserRole()
        {
        }
    }
}
