// Stand-in for Xam.Plugins.Settings (Plugin.Settings): app settings kept as JSON in one file, so
// they survive a restart of the app. The file is $PLUGIN_SETTINGS_FILE, or settings.json under
// the user's local application data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Plugin.Settings.Abstractions;

namespace Plugin.Settings.Abstractions
{
    public interface ISettings
    {
        T GetValueOrDefault<T>(string key, T defaultValue);
        string GetValueOrDefault(string key, string defaultValue);
        bool AddOrUpdateValue<T>(string key, T value);
    }
}

namespace Plugin.Settings
{
    public static class CrossSettings
    {
        public static ISettings Current { get; } = new FileSettings();
    }

    class FileSettings : ISettings
    {
        static readonly object Gate = new object();

        static string FilePath => Environment.GetEnvironmentVariable("PLUGIN_SETTINGS_FILE")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "LanneTo", "settings.json");

        static Dictionary<string, string> Load(string path)
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) : new Dictionary<string, string>();
        }

        public T GetValueOrDefault<T>(string key, T defaultValue)
        {
            lock (Gate)
                return Load(FilePath).TryGetValue(key, out var json) ? JsonSerializer.Deserialize<T>(json) : defaultValue;
        }

        public string GetValueOrDefault(string key, string defaultValue) => GetValueOrDefault<string>(key, defaultValue);

        public bool AddOrUpdateValue<T>(string key, T value)
        {
            lock (Gate)
            {
                var path = FilePath;
                var values = Load(path);
                values[key] = JsonSerializer.Serialize(value);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonSerializer.Serialize(values));
                return true;
            }
        }
    }
}
