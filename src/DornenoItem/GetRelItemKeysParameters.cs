namespace Dorneno.DornenoItem
{
    /// <summary>
    /// Filter, order and count of <see cref="IDornenoItem.GetRelItemKeys(string, string, bool, GetRelItemKeysParameters)"/>.
    /// </summary>
    public class GetRelItemKeysParameters
    {
        /// <summary>
        /// SQL condition on the related ITEM and ITEMREL rows.
        /// </summary>
        public string ItemFilterCondition { get; set; }

        /// <summary>
        /// ORDER BY of the keys, for example "SEQUENCE DESC".
        /// </summary>
        public string OrderBy { get; set; }

        /// <summary>
        /// Largest number of keys; 0 for all.
        /// </summary>
        public int MaxKeys { get; set; }
    }
}
