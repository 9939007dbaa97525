namespace Liveborn.Moyo
{
    /// <summary>
    /// Gives the data another app launched this one with (study, observer, Moyo serial number and
    /// start time, and whether to start a session at once).
    /// </summary>
    public interface IMoyoDataProvider
    {
        /// <summary>
        /// Null when the app was not launched with data.
        /// </summary>
        MoyoData GetMoyoData();

        void NullifyMoyoData();
    }
}
