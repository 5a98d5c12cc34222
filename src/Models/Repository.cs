namespace BeldeBex.Models
{
    using System.Collections.Generic;

    /// <summary>
    /// repository.json: every file of a synchronized folder.
    /// </summary>
    public class Repository
    {
        public List<RemoteFile> Files { get; set; } = new List<RemoteFile>();
    }

    /// <summary>
    /// A file on the server. Path uses '/'; SizeCompressed is 0 for a file stored plain, else the
    /// size of Path + ".gz"; Hash is the SHA-256 of the file, in hex.
    /// </summary>
    public class RemoteFile
    {
        public string Path { get; set; }
        public long Size { get; set; }
        public long SizeCompressed { get; set; }
        public string Hash { get; set; }
    }

    public class LocalFile
    {
        public string Path { get; set; }
        public long Size { get; set; }
    }

    /// <summary>
    /// How a local file is found up to date; rules.json maps an extension to one.
    /// </summary>
    public enum SynchronizeFileCheckMethod
    {
        Size,
        Hash
    }
}
