using System.Data;
using Dorneno.DornenoApp;

namespace Dorneno.DornenoDoc
{
    /// <summary>
    /// A field of the item profile of an item: a column of ITEM as the forms show it, a row of
    /// ITEMPROFILEFIELD.
    /// </summary>
    public class DornenoField
    {
        /// <summary>
        /// The column of ITEM.
        /// </summary>
        public string Field { get; set; }

        /// <summary>
        /// The label of the field.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Type of the column.
        /// </summary>
        public App.FieldType FieldType { get; set; }

        /// <summary>
        /// Length of the column that the field uses.
        /// </summary>
        public int UsedLen { get; set; }

        /// <summary>
        /// Key of the table the field takes its values from; empty for none.
        /// </summary>
        public string TableKey { get; set; } = string.Empty;

        /// <summary>
        /// Level of the table that the field shows.
        /// </summary>
        public int TableLevel { get; set; }

        /// <summary>
        /// Default value of the field.
        /// </summary>
        public string DefaultValue { get; set; } = string.Empty;

        /// <summary>
        /// The default value is a macro.
        /// </summary>
        public bool DefaultIsMacro { get; set; }

        /// <summary>
        /// The field is shown on the form.
        /// </summary>
        public bool ShowInForm { get; set; }

        /// <summary>
        /// The field of a row of ITEMPROFILEFIELD (FIELD, DESCRIPTION, USED_LEN, TABLE_KEY,
        /// TABLELEVEL, DEFAULTVALUE, DEFAULT_IS_MACRO, SHOW_IN_FORM).
        /// </summary>
        public static DornenoField FromProfileRow(DataRow drField)
        {
            string sField = DornenoGlobal.ConvertNullAndTrim(drField["FIELD"]).ToUpperInvariant();
            return new DornenoField
            {
                Field = sField,
                Description = DornenoGlobal.ConvertNullAndTrim(drField["DESCRIPTION"]),
                FieldType = ColumnFieldType(sField),
                UsedLen = DornenoGlobal.ConvertNullToInt32(drField["USED_LEN"]),
                TableKey = DornenoGlobal.ConvertNullAndTrim(drField["TABLE_KEY"]),
                TableLevel = DornenoGlobal.ConvertNullToInt32(drField["TABLELEVEL"]),
                DefaultValue = DornenoGlobal.ConvertNullAndTrim(drField["DEFAULTVALUE"]),
                DefaultIsMacro = DornenoGlobal.ConvertNullToBool(drField["DEFAULT_IS_MACRO"]),
                ShowInForm = DornenoGlobal.ConvertNullToBool(drField["SHOW_IN_FORM"])
            };
        }

        /// <summary>
        /// The type of a column of ITEM by its name: MEMO a memo; DATE*, ITEM_CREATED,
        /// ITEM_DELETED, RECEIVED_DATE and DOCUMENT_DATE dates; NUM* and IT_SEQUENCE numbers; BOL*
        /// yes/no; any other text.
        /// </summary>
        public static App.FieldType ColumnFieldType(string sField)
        {
            string sName = (sField ?? string.Empty).Trim().ToUpperInvariant();
            if (sName == "MEMO")
            {
                return App.FieldType.Memo;
            }
            if (sName.StartsWith("DATE") || sName == "ITEM_CREATED" || sName == "ITEM_DELETED" || sName == "RECEIVED_DATE" || sName == "DOCUMENT_DATE")
            {
                return App.FieldType.Date;
            }
            if (sName.StartsWith("NUM") || sName == "IT_SEQUENCE")
            {
                return App.FieldType.Number;
            }
            if (sName.StartsWith("BOL"))
            {
                return App.FieldType.Boolean;
            }
            return App.FieldType.Char;
        }
    }
}
