using Dorneno.DornenoApp;

namespace Dorneno.DornenoDoc
{
    /// <summary>
    /// Item profiles: the forms (fields) of the items of a type, rows of ITEMPROFILE with their
    /// fields in ITEMPROFILEFIELD.
    /// </summary>
    public class DornenoProfile
    {
        /// <summary>
        /// Format of the messages of a validation.
        /// </summary>
        public enum ValidateItemFormat
        {
        }

        /// <summary>
        /// The item type that an item profile is for (ITEMTYPE_KEY of its ITEMPROFILE row); empty
        /// when there is no such profile.
        /// </summary>
        public static string GetItemProfileType(string sItemProfileKey, App application)
        {
            return application.DataConn.SqlFirstString("SELECT ITEMTYPE_KEY FROM ITEMPROFILE WHERE ITEMPROFILE_KEY=@key", DornenoApp.Db.Index.A1_IX, "@key", sItemProfileKey ?? string.Empty);
        }
    }
}
