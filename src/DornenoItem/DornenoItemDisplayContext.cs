using System.Collections;

namespace Dorneno.DornenoItem
{
    /// <summary>
    /// The display context of an item object: a table of values by name that is also an
    /// <see cref="IDictionary"/>; a missing name gives null.
    /// </summary>
    public class DornenoItemDisplayContext : Hashtable, IDornenoItemDisplayContext
    {
        /// <summary>
        /// Creates an empty display context.
        /// </summary>
        public DornenoItemDisplayContext()
        {
        }

        /// <summary>
        /// The value of a name; null when it is not there.
        /// </summary>
        public object this[string sKey]
        {
            get { return base[sKey]; }
            set { base[sKey] = value; }
        }

        /// <summary>
        /// Sets the value of a name.
        /// </summary>
        public void Add(string sKey, object oValue)
        {
            base[sKey] = oValue;
        }

        /// <summary>
        /// True when the name has a value.
        /// </summary>
        public bool Contains(string sKey)
        {
            return base.ContainsKey(sKey);
        }

        /// <summary>
        /// Removes the value of a name.
        /// </summary>
        public void Remove(string sKey)
        {
            base.Remove(sKey);
        }

        /// <summary>
        /// Copies the values of another display context.
        /// </summary>
        public void CopyFrom(IDornenoItemDisplayContext displayContext)
        {
            IDictionary dictionary = displayContext as IDictionary;
            if (dictionary == null)
            {
                return;
            }
            foreach (DictionaryEntry entry in dictionary)
            {
                base[entry.Key] = entry.Value;
            }
        }
    }
}
