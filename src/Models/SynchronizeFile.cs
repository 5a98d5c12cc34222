namespace BeldeBex.Models
{
    using System;
    using System.IO;
    using System.IO.Compression;
    using System.Security.Cryptography;
    using System.Threading;
    using System.Threading.Tasks;
    using Flurl;

    /// <summary>
    /// One repository file and its local copy.
    /// </summary>
    public class SynchronizeFile
    {
        public LocalFile LocalFile { get; }
        public RemoteFile RemoteFile { get; }

        private bool _IsCompressed => RemoteFile.SizeCompressed != 0;

        public SynchronizeFile(LocalFile localFile, RemoteFile remoteFile)
        {
            LocalFile = localFile;
            RemoteFile = remoteFile;
        }

        public async Task<bool> IsUpdated(SynchronizeFileCheckMethod rule)
        {
            if (!File.Exists(LocalFile.Path))
            {
                return false;
            }
            if (rule == SynchronizeFileCheckMethod.Size)
            {
                return LocalFile.Size == RemoteFile.Size;
            }

            await using var stream = File.OpenRead(LocalFile.Path);
            return string.Equals(Convert.ToHexString(await SHA256.HashDataAsync(stream)), RemoteFile.Hash,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Fetches the file, or its ".gz" when it is stored compressed, into LocalFile.Path, making
        /// its folders.
        /// </summary>
        public async Task Download(HttpClientDownloadWithProgress client, string downloadUrl, CancellationToken token)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LocalFile.Path)!);
            await client.DownloadAsync(Url.Combine(downloadUrl, RemoteFile.Path + (_IsCompressed ? ".gz" : "")),
                LocalFile.Path,
                token);
        }

        /// <summary>
        /// Unpacks a compressed download into LocalFile.Path; a plain one is left as it is.
        /// </summary>
        public async Task Decompress()
        {
            if (!_IsCompressed)
            {
                return;
            }

            string compressedPath = LocalFile.Path + ".gz";
            File.Move(LocalFile.Path, compressedPath, true);
            await using (var compressed = new GZipStream(File.OpenRead(compressedPath), CompressionMode.Decompress))
            await using (var file = File.Create(LocalFile.Path))
            {
                await compressed.CopyToAsync(file);
            }
            File.Delete(compressedPath);
        }

        /// <summary>
        /// Saves the access file named by Access AccessUrl to DataFolderPath/access.json.
        /// </summary>
        public static async Task DownloadAccess()
        {
            Directory.CreateDirectory(Settings.DataFolderPath);
            await new HttpClientDownloadWithProgress(Updater.UpdaterClient).DownloadAsync(
                Access.Get<string>("AccessUrl")!,
                Path.Join(Settings.DataFolderPath, "access.json"),
                CancellationToken.None);
        }
    }
}
