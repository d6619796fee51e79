using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;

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
            return DornenoUser.GetFullNameFromDataRow(Application, ItemDataRow);
        }

        /// <summary>
        /// Creates the book of the actions forwarded to the user (AB_FORWARDED_&lt;key18&gt;) when it
        /// does not exist yet.
        /// </summary>
        public void InitForwardActionBook()
        {
            Application.Item.InitActionBook("FORWARDED", "Doorgestuurd", DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TEXT7"]), false);
        }
    }
}
