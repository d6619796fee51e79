namespace Dorneno.DornenoDoc
{
    /// <summary>
    /// A field of the item profile of an item: a column of ITEM as the forms show it.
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
        public DornenoApp.App.FieldType FieldType { get; set; }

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
    }
}
