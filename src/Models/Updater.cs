/*
 * Downloads a remote repository into a local directory by running five steps in a fixed order:
 * fetch the repository listing and optional check rules, pair each listed file with its local
 * copy, delete local files the listing no longer names, pick the files whose check fails, then
 * download and decompress those. All steps share instance state, with each step reading what the
 * previous one stored. Download callbacks add up byte counts in fields, and a 100 ms timer turns
 * those fields into progress events. One token source lets Stop cancel the steps that check it.
 */
namespace BeldeBex.Models
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Net.Http.Json;
    using System.Threading;
    using System.Threading.Tasks;
    using Flurl;
    using Timer = System.Timers.Timer;

    public class Updater
    {
        private Task _currentTask;
        private long _downloadSpeed;
        private string _fileDownloadedName;
        private long _fileDownloadedTotalSize;
        private float _fileDownloadedProgress;
        private List<SynchronizeFile> _filesToDownload;
        private Repository _repository;
        /// <summary>
        /// Running total of bytes to fetch, set once file selection ends; a file counts its
        /// compressed size, or its plain size when that is zero.
        /// </summary>
        public long _sizeToDownload;
        /// <summary>
        /// Bytes read so far across all files, summed from every download callback.
        /// </summary>
        public long _sizeDownloaded;
        private CancellationTokenSource _cancellationTokenSource =
            new CancellationTokenSource();
        private Dictionary<string, SynchronizeFileCheckMethod> _rules =
            new Dictionary<string, SynchronizeFileCheckMethod>();
        private List<SynchronizeFile> _synchronizeFiles = new List<SynchronizeFile>();
        /// <summary>
        /// Shared by every instance; the 10 second timeout applies to each request, including each
        /// file download made through it.
        /// </summary>
        public static HttpClient UpdaterClient = new HttpClient
        {
            DefaultRequestHeaders =
            {
                UserAgent =
                {
                    new ProductInfoHeaderValue("BeldeBex", "7.0.0")
                }
            },
            Timeout = TimeSpan.FromSeconds(10)
        };

        public event EventHandler<Exception> Error;
        public event EventHandler Finished;
        public event EventHandler<UpdaterProgressEventArgs> ProgressChanged;
        public string DownloadDirectory { get; set; }
        public string DownloadUrl { get; init; }
        public IReadOnlyList<SynchronizeFile> FilesToDownload
        {
            get => _filesToDownload;
        }
        public long SizeToDownload
        {
            get => _sizeToDownload;
        }

        public Updater(string downloadDirectory, string downloadUrl)
        {
            DownloadDirectory = downloadDirectory;
            DownloadUrl = downloadUrl;

            _filesToDownload = new List<SynchronizeFile>();
        }

        /// <summary>
        /// Returns true only when all steps finish. The order matters because each step reads the
        /// state the step before it stored, such as the repository that later steps enumerate.
        /// Finished is raised on every path.
        /// </summary>
        public async Task<bool> StartAsync()
        {
            Func<Task>[] tasks =
            {
                _GetRepository,
                _GetSynchronizeFiles,
                _CleanFiles,
                _GetFilesToUpdate,
                _Update
            };

            foreach (Func<Task> task in tasks)
            {
                try
                {
                    _currentTask = task();
                    await _currentTask;
                }
                catch (OperationCanceledException operationCanceledException)
                {
                    // An HttpClient timeout surfaces as a cancellation whose inner exception is a
                    // TimeoutException, so only timeouts reach Error and a cancellation from Stop
                    // ends quietly.
                    _cancellationTokenSource.Dispose();

                    if (operationCanceledException.InnerException is TimeoutException)
                    {
                        Error?.Invoke(this, operationCanceledException);
                    }

                    Finished?.Invoke(this, new EventArgs());

                    return false;
                }
                catch (Exception exception)
                {
                    _cancellationTokenSource.Dispose();

                    Error?.Invoke(this, exception);
                    Finished?.Invoke(this, new EventArgs());

                    return false;
                }
            }

            Finished?.Invoke(this, new EventArgs());

            return true;
        }
        public void Stop()
        {
            _cancellationTokenSource.Cancel();
        }
        private async Task _CleanFiles()
        {
            // The query is deferred, so Any, First and the loop below each enumerate it again and
            // rescan the disk. Each repository path is cut to its first segment: a segment with no
            // extension is taken as a folder, while a top-level file maps to "", which combines to
            // the download directory itself and so needs allowDownloadDirectory true. For example,
            // "mods/a.jar" gives "mods", and every file under DownloadDirectory/mods is listed.
            IEnumerable<string> allLocalFiles = await Task.Run(() =>
                _repository.Files
                    .Select(x => x.Path.Split("/").First())
                    .Distinct()
                    .Select(fileDirectory => string.IsNullOrWhiteSpace(Path.GetExtension(fileDirectory))
                        ? fileDirectory
                        : "")
                    .Distinct()
                    .Select(fileDirectory => Directory.Exists(Path.Combine(DownloadDirectory, fileDirectory))
                                             && _IsInDownloadDirectory(Path.Combine(DownloadDirectory, fileDirectory), true)
                        ? Directory.GetFiles(Path.Combine(DownloadDirectory, fileDirectory),
                            "*",
                            SearchOption.AllDirectories)
                        : Array.Empty<string>())
                    .SelectMany(files => files)
                    .Select(x => x.Replace('\\', '/')));

            if (allLocalFiles == null || !allLocalFiles.Any())
            {
                return;
            }

            if (Path.GetDirectoryName(allLocalFiles.First()) == Settings.Get<string>("ModpackPath"))
            {
                throw new Exception("No subfolder in the repository.json when updating the modpack");
            }

            foreach (string file in allLocalFiles)
            {
                _cancellationTokenSource.Token.ThrowIfCancellationRequested();

                // A local file survives if any repository path is a substring of it; for example
                // "…/mods/old.jar" matches nothing listed and is deleted.
                if (!_repository.Files.Any(x => file.Contains(x.Path)))
                {
                    File.Delete(file);
                }
            }
        }
        private async Task _GetFilesToUpdate()
        {
            foreach (SynchronizeFile synchronizeFile in _synchronizeFiles)
            {
                _cancellationTokenSource.Token.ThrowIfCancellationRequested();

                // Rules are keyed by extension with its dot, such as ".jar"; with no matching key,
                // the rule passed on is the default value of SynchronizeFileCheckMethod.
                _rules.TryGetValue(Path.GetExtension(synchronizeFile.LocalFile.Path),
                    out SynchronizeFileCheckMethod rule);

                if (!await synchronizeFile.IsUpdated(rule))
                {
                    _filesToDownload.Add(synchronizeFile);
                }
            }

            // Example: a remote file with SizeCompressed 0 and Size 500 adds 500, while one with
            // SizeCompressed 200 adds 200.
            _sizeToDownload = FilesToDownload.Sum(f =>
                f.RemoteFile.SizeCompressed != 0
                    ? f.RemoteFile.SizeCompressed
                    : f.RemoteFile.Size);
        }
        private async Task _GetRepository()
        {
            _repository =
                await UpdaterClient.GetFromJsonAsync<Repository>(Url.Combine(DownloadUrl, "repository.json"),
                    Settings.JsonSerializerOptions);

            // The rules file is optional: any failure keeps the previous rules, which start out as
            // an empty dictionary.
            try
            {
                _rules =
                    await UpdaterClient.GetFromJsonAsync<Dictionary<string, SynchronizeFileCheckMethod>>(
                        Url.Combine(DownloadUrl, "rules.json"),
                        Settings.JsonSerializerOptions);
            }
            catch
            {
            }
        }
        private Task _GetSynchronizeFiles()
        {
            return Task.Run(() =>
            {
                foreach (RemoteFile file in _repository.Files)
                {
                    _cancellationTokenSource.Token.ThrowIfCancellationRequested();

                    var path = Path.Combine(DownloadDirectory, file.Path)
                                   .Replace('/', Path.DirectorySeparatorChar);

                    // Repository paths can hold ".." segments, so every target is resolved and
                    // rejected unless it lies strictly below the download directory.
                    if (!_IsInDownloadDirectory(path))
                    {
                        throw new InvalidDataException(
                            $"The file path '{file.Path}' in the repository.json is outside the download directory");
                    }

                    var local = new LocalFile
                    {
                        Path = path
                    };

                    if (!File.Exists(path))
                    {
                        local.Size = 0;
                    }
                    else
                    {
                        // FileShare.ReadWrite lets the length be read even while another process
                        // holds the file open for writing.
                        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        local.Size = stream.Length;
                    }

                    _synchronizeFiles.Add(new SynchronizeFile(local, file));
                }
            });
        }
        /// <summary>
        /// Both paths are made absolute and lose trailing separators, and an empty value stands for
        /// the current directory. The path itself counts only when allowDownloadDirectory is set.
        /// The separator added to the prefix keeps a sibling such as "C:\games2" from passing as
        /// inside "C:\games". Comparison ignores case only on Windows.
        /// </summary>
        private bool _IsInDownloadDirectory(string path, bool allowDownloadDirectory = false)
        {
            string baseDirectory = Path.TrimEndingDirectorySeparator(
                Path.GetFullPath(string.IsNullOrEmpty(DownloadDirectory) ? "." : DownloadDirectory));
            string fullPath = Path.TrimEndingDirectorySeparator(
                Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path));
            StringComparison comparison = OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;

            if (string.Equals(fullPath, baseDirectory, comparison))
            {
                return allowDownloadDirectory;
            }

            string basePrefix = Path.EndsInDirectorySeparator(baseDirectory)
                ? baseDirectory
                : baseDirectory + Path.DirectorySeparatorChar;

            return fullPath.StartsWith(basePrefix, comparison);
        }
        private async Task _Update()
        {
            var downloadClient = new HttpClientDownloadWithProgress(UpdaterClient);
            downloadClient.ProgressChanged += _DownloadClient_ProgressChanged;

            // The timer runs only if ProgressChanged had subscribers when this step began, and
            // using disposes it when the step ends or throws.
            using var timer = new Timer(100);

            if (ProgressChanged != null)
            {
                timer.Elapsed += _Timer_Elapsed;
                timer.Start();
            }

            // Files are handled one at a time, each decompressed right after its download; only
            // the download receives the cancellation token.
            foreach (SynchronizeFile file in _filesToDownload)
            {
                _fileDownloadedName = file.RemoteFile.Path;
                await file.Download(downloadClient, DownloadUrl, _cancellationTokenSource.Token);
                await file.Decompress();
            }

            if (ProgressChanged != null)
            {
                timer.Stop();
            }
        }
        /// <summary>
        /// Runs on a timer thread pool thread, so handlers are not called on the thread that
        /// started the update. Example: 250 of 1000 bytes gives a TotalProgress of 0.25; with zero
        /// bytes to fetch, the float division gives NaN.
        /// </summary>
        private void _Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (ProgressChanged == null)
            {
                return;
            }

            ProgressChanged(this, new UpdaterProgressEventArgs
            {
                DownloadSpeed = _downloadSpeed,
                FileDownloadedName = _fileDownloadedName,
                FileDownloadedTotalSize = _fileDownloadedTotalSize,
                FileDownloadedProgress = _fileDownloadedProgress,
                TotalProgress = (float)_sizeDownloaded / _sizeToDownload,
                TotalSizeDownloaded = _sizeDownloaded,
            });
        }
        /// <summary>
        /// Stores the latest per-file values for the timer to read. A missing total size or
        /// percentage becomes 0. The byte count keeps growing across files instead of resetting for
        /// each one.
        /// </summary>
        private void _DownloadClient_ProgressChanged(long? totalFileSize,
                                                     long totalBytesDownloaded,
                                                     int bytesRead,
                                                     double? progressPercentage,
                                                     long downloadSpeed)
        {
            _downloadSpeed = downloadSpeed;
            _fileDownloadedTotalSize = totalFileSize.GetValueOrDefault();
            _fileDownloadedProgress = (float?)progressPercentage ?? default(float);

            _sizeDownloaded += bytesRead;
        }
    }
}
