/*
 * Snapshot of download progress that Updater builds from its fields on each timer tick and passes
 * to ProgressChanged subscribers.
 */
namespace BeldeBex.Models
{
    public class UpdaterProgressEventArgs
    {
        public long DownloadSpeed { get; set; }
        public string FileDownloadedName { get; init; }
        public long FileDownloadedTotalSize { get; init; }
        public float FileDownloadedProgress { get; init; }
        public float TotalProgress { get; init; }
        public long TotalSizeDownloaded { get; init; }
    }
}
