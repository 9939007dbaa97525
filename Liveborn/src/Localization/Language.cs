namespace Liveborn.Localization
{
    /// <summary>
    /// Languages the app is translated to; stored in the settings by their int value.
    /// </summary>
    public enum Language
    {
        English,
        French
    }
}
