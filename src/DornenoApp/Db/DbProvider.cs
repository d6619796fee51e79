namespace Dorneno.DornenoApp.Db
{
    /// <summary>
    /// The database a <see cref="IDornenoDataConn"/> talks to: one value per database.
    /// </summary>
    public enum DbProvider
    {
        MySql = 0,
        SqlServer = 1,
        Oracle = 2
    }
}
