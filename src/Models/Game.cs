namespace BeldeBex.Models
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// game.json, shipped beside the program (ExeName, ModpackPathSameAsGamePath, Arguments).
    /// </summary>
    public static class Game
    {
        private static readonly JsonValues _values = new JsonValues();

        /// <summary>
        /// A missing or broken game.json throws.
        /// </summary>
        public static void Load()
        {
            _values.Load(Path.Join(AppContext.BaseDirectory, "game.json"));
        }

        public static T? Get<T>(string key) => _values.Get<T>(key);

        /// <summary>
        /// Starts GamePath/ExeName in GamePath with the game.json Arguments, the modpack's top-level
        /// folders as mods, and the server to connect to.
        /// </summary>
        public static void Start()
        {
            string gamePath = Settings.Get<string>("GamePath")!;
            string mods = string.Join(';', Directory.GetDirectories(Settings.Get<string>("ModpackPath")!).Order());
            AccessGame server = Access.Get<AccessGame>("Game")!;

            Process.Start(new ProcessStartInfo
            {
                FileName = Path.Join(gamePath, Get<string>("ExeName")),
                WorkingDirectory = gamePath,
                Arguments = $"{Get<string>("Arguments")} \"-mod={mods}\" -connect={server.Host} -port={server.Port}"
            });
        }
    }
}
