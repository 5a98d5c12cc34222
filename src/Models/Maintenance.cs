namespace BeldeBex.Models
{
    using System.IO;

    /// <summary>
    /// DataFolderPath/boot/maintenance.json, synchronized with the boot files (Enabled, Password).
    /// </summary>
    public static class Maintenance
    {
        private static readonly JsonValues _values = new JsonValues();

        public static void Load()
        {
            _values.Load(Path.Join(Settings.DataFolderPath, "boot", "maintenance.json"));
        }

        public static T? Get<T>(string key) => _values.Get<T>(key);
    }
}
