/*
 * Streams an HTTP response body into a file block by block, raising ProgressChanged after each
 * block is written with the running total, a fraction and an average speed. One HttpClient is
 * passed in and reused for every download made through the instance.
 */
namespace BeldeBex.Models
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Downloads a URL to a file and reports each block read.
    /// </summary>
    public class HttpClientDownloadWithProgress
    {
        /// <param name="progressPercentage">0 to 1; null when the server sends no length.</param>
        /// <param name="downloadSpeed">Bytes per second since this file's download began.</param>
        public delegate void ProgressChangedHandler(long? totalFileSize,
                                                    long totalBytesDownloaded,
                                                    int bytesRead,
                                                    double? progressPercentage,
                                                    long downloadSpeed);

        private readonly HttpClient _httpClient;

        public event ProgressChangedHandler? ProgressChanged;

        public HttpClientDownloadWithProgress(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public async Task DownloadAsync(string url, string destinationFilePath, CancellationToken cancellationToken)
        {
            using HttpResponseMessage response =
                await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();

            // ContentLength is null when the server sends no length. The fraction is then null,
            // and a reported length of 0 also gives null instead of a division by zero.
            long? totalFileSize = response.Content.Headers.ContentLength;
            await using Stream content = await response.Content.ReadAsStreamAsync(cancellationToken);
            // FileMode.Create truncates an existing file, so an earlier partial download is
            // overwritten, not appended to.
            await using var file = new FileStream(destinationFilePath, FileMode.Create, FileAccess.Write);

            var stopwatch = Stopwatch.StartNew();
            var buffer = new byte[81920];
            long totalBytesDownloaded = 0;
            int bytesRead;
            // A read of 0 bytes ends the body. Cancelling the token stops reading or writing and
            // leaves the file partly written.
            while ((bytesRead = await content.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
                totalBytesDownloaded += bytesRead;

                // Speed is the average since the stopwatch started, not that of the last block.
                // For example, 2,000,000 bytes after 4 s reports 500,000. The 1 ms floor keeps a
                // first block that arrives at once from dividing by zero.
                ProgressChanged?.Invoke(totalFileSize,
                    totalBytesDownloaded,
                    bytesRead,
                    totalFileSize is > 0 ? (double)totalBytesDownloaded / totalFileSize.Value : null,
                    (long)(totalBytesDownloaded / Math.Max(stopwatch.Elapsed.TotalSeconds, 0.001)));
            }
        }
    }
}
