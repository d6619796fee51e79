using System;
using Dorneno.DornenoApp;

namespace Dorneno.DornenoDoc
{
    /// <summary>
    /// Item profiles: the forms (fields) of the items of a type.
    /// </summary>
    public class DornenoProfile
    {
        /// <summary>
        /// Format of the messages of a validation.
        /// </summary>
        public enum ValidateItemFormat
        {
            /// <summary>Plain text.</summary>
            Text = 0,
            /// <summary>HTML.</summary>
            Html,
            /// <summary>XML.</summary>
            Xml
        }

        /// <summary>
        /// The item type that an item profile is for.
        /// </summary>
        public static string GetItemProfileType(string sItemProfileKey, App application)
        {
            throw new NotImplementedException("issue #3");
        }
    }
}
