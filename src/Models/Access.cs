namespace BeldeBex.Models
{
    using System;
    using System.IO;

    /// <summary>
    /// The server's access file: DataFolderPath/access.json once downloaded, else the one shipped
    /// beside the program.
    /// </summary>
    public static class Access
    {
        private static readonly JsonValues _values = new JsonValues();

        public static void Load()
        {
            string downloaded = Path.Join(Settings.DataFolderPath, "access.json");
            _values.Load(File.Exists(downloaded) ? downloaded : Path.Join(AppContext.BaseDirectory, "access.json"));
        }

        public static T? Get<T>(string key) => _values.Get<T>(key);
    }
}
