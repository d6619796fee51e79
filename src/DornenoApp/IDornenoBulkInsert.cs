namespace Dorneno.DornenoApp
{
    /// <summary>
    /// A batch of rows that are inserted into the database together, such as the notifications
    /// of one distribution.
    /// </summary>
    public interface IDornenoBulkInsert
    {
    }
}
