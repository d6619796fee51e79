using System;
using Dorneno.DornenoApp;

namespace Dorneno.DornenoItem
{
    /// <summary>
    /// The item (USRINFO) of a user.
    /// </summary>
    public class DornenoItemUser : DornenoItem
    {
        /// <summary>
        /// Creates the user item object of a key.
        /// </summary>
        public DornenoItemUser(string sUserItemKey, App application)
            : base(sUserItemKey, application)
        {
        }

        /// <summary>
        /// The full name of the user.
        /// </summary>
        public string FullName()
        {
            throw new NotImplementedException("issue #4");
        }

        /// <summary>
        /// Creates the book of the actions forwarded to the user when it does not exist yet.
        /// </summary>
        public void InitForwardActionBook()
        {
            throw new NotImplementedException("issue #4");
        }
    }
}
