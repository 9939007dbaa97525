// Stands in for the Xam.Plugins.Settings package: the settings interface.
namespace Plugin.Settings.Abstractions
{
    /// <summary>
    /// Typed key/value settings kept across restarts; fileName picks a separate store.
    /// </summary>
    public interface ISettings
    {
        int GetValueOrDefault(string key, int defaultValue, string fileName = null);
        bool GetValueOrDefault(string key, bool defaultValue, string fileName = null);
        string GetValueOrDefault(string key, string defaultValue, string fileName = null);
        bool AddOrUpdateValue(string key, int value, string fileName = null);
        bool AddOrUpdateValue(string key, bool value, string fileName = null);
        bool AddOrUpdateValue(string key, string value, string fileName = null);
    }
}
