namespace Dorneno.DornenoItem
{
    /// <summary>
    /// Values that go with an item object while it is handled (not stored), by name. A missing
    /// name gives null.
    /// </summary>
    public interface IDornenoItemDisplayContext
    {
        /// <summary>
        /// The value of a name; null when it is not there.
        /// </summary>
        object this[string sKey] { get; set; }

        /// <summary>
        /// Adds a value.
        /// </summary>
        void Add(string sKey, object oValue);

        /// <summary>
        /// True when the name has a value.
        /// </summary>
        bool Contains(string sKey);

        /// <summary>
        /// Removes the value of a name.
        /// </summary>
        void Remove(string sKey);

        /// <summary>
        /// Copies the values of another display context.
        /// </summary>
        void CopyFrom(IDornenoItemDisplayContext displayContext);
    }
}
