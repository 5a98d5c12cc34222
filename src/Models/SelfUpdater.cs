namespace BeldeBex.Models
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Net.Http.Json;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Checks the launcher's own version against version.json (Version, Url) and installs a newer
    /// one.
    /// </summary>
    public class SelfUpdater
    {
        private readonly string _versionUrl;
        private LauncherVersion? _latest;

        public SelfUpdater(string versionUrl)
        {
            _versionUrl = versionUrl;
        }

        /// <summary>
        /// True unless version.json names a newer version than the running assembly's.
        /// </summary>
        public async Task<bool> IsUpdated()
        {
            _latest = await Updater.UpdaterClient.GetFromJsonAsync<LauncherVersion>(_versionUrl, Settings.JsonSerializerOptions);

            return Version.Parse(_latest!.Version) <= typeof(SelfUpdater).Assembly.GetName().Version;
        }

        /// <summary>
        /// Downloads the newer launcher to the temp folder, opens it with the shell and exits.
        /// </summary>
        public async Task Update(HttpClientDownloadWithProgress client)
        {
            string path = Path.Join(Path.GetTempPath(), Path.GetFileName(new Uri(_latest!.Url).LocalPath));
            await client.DownloadAsync(_latest.Url, path, CancellationToken.None);

            Process.Start(new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true
            });
            Environment.Exit(0);
        }

        private class LauncherVersion
        {
            public string Version { get; set; }
            public string Url { get; set; }
        }
    }
}
