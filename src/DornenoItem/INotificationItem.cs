namespace Dorneno.DornenoItem
{
    /// <summary>
    /// An item that notifications can be about.
    /// </summary>
    public interface INotificationItem
    {
    }
}
