namespace BeldeBex.Models
{
    using System;
    using System.IO;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Threading.Tasks;

    /// <summary>
    /// The user's settings (GamePath, ModpackPath, SteamID), kept in DataFolderPath/settings.json.
    /// </summary>
    public static class Settings
    {
        private static readonly JsonValues _values = new JsonValues();

        public static string DataFolderPath { get; } =
            Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "BeldeBex");
        /// <summary>
        /// Shared by every JSON read: names are case-insensitive and enums are read as strings.
        /// </summary>
        public static JsonSerializerOptions JsonSerializerOptions { get; } = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter() }
        };

        private static string _SettingsPath => Path.Join(DataFolderPath, "settings.json");

        /// <summary>
        /// No settings file yet leaves the settings empty.
        /// </summary>
        public static void Load()
        {
            if (File.Exists(_SettingsPath))
            {
                _values.Load(_SettingsPath);
            }
        }

        public static T? Get<T>(string key) => _values.Get<T>(key);

        /// <summary>
        /// Stages a value; SaveAsync writes it.
        /// </summary>
        public static void Set<T>(string key, T value) => _values.Set(key, value);

        public static async Task SaveAsync()
        {
            Directory.CreateDirectory(DataFolderPath);
            await File.WriteAllTextAsync(_SettingsPath, _values.Serialize());
        }
    }
}
