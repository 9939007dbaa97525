namespace Liveborn
{
    /// <summary>
    /// Platform service naming the device's time zone, stored with sessions and episodes.
    /// </summary>
    public interface ITimeZoneProvider
    {
        string GetLocalIanaTimezoneName();
    }
}
