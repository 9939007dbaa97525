// Stands in for the Xam.Plugins.Settings package: the platform store, here one XML file per store.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Plugin.Settings.Abstractions;

namespace Plugin.Settings
{
    /// <summary>
    /// Keeps each store in HOME/shared_prefs/&lt;fileName&gt;.xml, read and rewritten on every call,
    /// so values survive a restart and HOME is looked up when a value is used.
    /// </summary>
    internal class FileSettings : ISettings
    {
        private const string DefaultStore = "Settings";
        private static readonly object _lock = new object();

        public int GetValueOrDefault(string key, int defaultValue, string fileName = null) =>
            int.TryParse(Read(key, fileName), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;

        public bool GetValueOrDefault(string key, bool defaultValue, string fileName = null) =>
            bool.TryParse(Read(key, fileName), out var value) ? value : defaultValue;

        public string GetValueOrDefault(string key, string defaultValue, string fileName = null) =>
            Read(key, fileName) ?? defaultValue;

        public bool AddOrUpdateValue(string key, int value, string fileName = null) =>
            Write(key, value.ToString(CultureInfo.InvariantCulture), fileName);

        public bool AddOrUpdateValue(string key, bool value, string fileName = null) =>
            Write(key, value.ToString(), fileName);

        /// <summary>
        /// A null value removes the key, so the default is read again.
        /// </summary>
        public bool AddOrUpdateValue(string key, string value, string fileName = null) =>
            Write(key, value, fileName);

        private static string GetPath(string fileName)
        {
            var home = Environment.GetEnvironmentVariable("HOME");
            if (string.IsNullOrEmpty(home))
                home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return Path.Combine(home, "shared_prefs", (fileName ?? DefaultStore) + ".xml");
        }

        private static Dictionary<string, string> Load(string path)
        {
            if (!File.Exists(path))
                return new Dictionary<string, string>();
            return XDocument.Load(path).Root.Elements("entry")
                .ToDictionary(e => (string)e.Attribute("key"), e => e.Value);
        }

        private static string Read(string key, string fileName)
        {
            lock (_lock)
            {
                return Load(GetPath(fileName)).TryGetValue(key, out var value) ? value : null;
            }
        }

        private static bool Write(string key, string value, string fileName)
        {
            lock (_lock)
            {
                var path = GetPath(fileName);
                var values = Load(path);
                if (value == null)
                    values.Remove(key);
                else
                    values[key] = value;

                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var root = new XElement("map", values.Select(v => new XElement("entry", new XAttribute("key", v.Key), v.Value)));
                new XDocument(root).Save(path);
                return true;
            }
        }
    }
}
