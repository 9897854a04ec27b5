/*
 * Runs one install or update of a server's software and reports on it. InstallTask calls its
 * installer delegate once from StartAsync, passing itself and a stop token, and raises
 * InstallFinished or InstallFailed from the result. The installer reports through ChangeStatus and
 * ChangePercentage. It can use DownloadFileAsync, which downloads a file, checks its hash and lets
 * ValidateFailed handlers decide on a mismatch. It can also use RunProcessAsync, which runs a
 * program and feeds its output lines to a ProcessStatus. Stop cancels the installer's token, and
 * ExtraFeaturedInstallTask adds ChooseFile, which asks FileChoose handlers for a path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LorriVo.Core
{
    /// <summary>
    /// Raised when a downloaded file's hash is not the one expected; the handler answers with
    /// <see cref="Cancel"/>, <see cref="Retry"/> or <see cref="Ignore"/> before it returns. With no
    /// answer the install is cancelled.
    /// </summary>
    public sealed class ValidateFailedCallbackEventArgs : EventArgs
    {
        /// <summary>
        /// Cancel is the first member and so the default value of Result, which is why a handler
        /// that calls none of the methods cancels.
        /// </summary>
        public enum Decision
        {
            Cancel,
            Retry,
            Ignore,
        }

        public ValidateFailedCallbackEventArgs(string filename, byte[] exceptedFileHash, byte[] actualFileHash)
        {
            Filename = filename;
            ExceptedFileHash = exceptedFileHash;
            ActualFileHash = actualFileHash;
        }

        public string Filename { get; }

        public byte[] ExceptedFileHash { get; }

        public byte[] ActualFileHash { get; }

        /// <summary>
        /// Handlers run in order and each call overwrites Result, so the last handler to answer
        /// decides.
        /// </summary>
        public Decision Result { get; private set; }

        public void Cancel() => Result = Decision.Cancel;

        public void Retry() => Result = Decision.Retry;

        public void Ignore() => Result = Decision.Ignore;
    }

    public delegate void ValidateFailedEventHandler(object sender, ValidateFailedCallbackEventArgs e);

    /// <summary>
    /// Installs or updates a server's software: the installer runs once through
    /// <see cref="StartAsync"/>, reports its steps through <see cref="Status"/> and its progress
    /// through <see cref="InstallPercentage"/>, and ends with InstallFinished or InstallFailed.
    /// </summary>
    public class InstallTask : IDisposable
    {
        /// <summary>
        /// Receives this task, for reporting and the helpers, and the stop token.
        /// </summary>
        private readonly Func<InstallTask, CancellationToken, ValueTask<bool>> _installer;
        private readonly CancellationTokenSource _stopSource = new CancellationTokenSource();
        private AbstractInstallStatus? _status;
        private double _percentage;
        /// <summary>
        /// 0 until StartAsync first runs, then 1 from then on.
        /// </summary>
        private int _started;

        public InstallTask(Server owner, string version, Func<InstallTask, CancellationToken, ValueTask<bool>> installer)
        {
            Owner = owner;
            Version = version;
            _installer = installer;
        }

        public Server Owner { get; }

        public string Version { get; }

        public AbstractInstallStatus? Status => _status;

        /// <summary>0 to 100.</summary>
        public double InstallPercentage => _percentage;

        public event EventHandler? PercentageChanged;
        public event EventHandler? StatusChanged;
        public event EventHandler? InstallFinished;
        public event EventHandler? InstallFailed;
        public event EventHandler? StopRequested;
        public event ValidateFailedEventHandler? ValidateFailed;

        /// <summary>Runs the installer; a task runs once, a second call returns at once.</summary>
        public async Task StartAsync(bool continueOnCapturedContext)
        {
            // Exchange sets the flag and returns its old value in one step, so of several
            // concurrent callers only the first goes on.
            if (Interlocked.Exchange(ref _started, 1) != 0)
                return;
            bool success;
            try
            {
                // Set before the installer runs, so watchers have a status from the start.
                ChangeStatus(new PreparingInstallStatus());
                // Exceptions from the installer, including those thrown by the helpers such as an
                // HTTP error, become a failure below. Only OutOfMemoryException passes through.
                success = await _installer(this, _stopSource.Token).ConfigureAwait(continueOnCapturedContext);
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
                Trace.WriteLine(ex);
                success = false;
            }
            // An installer that reports success after Stop was called still counts as failed.
            if (success && !_stopSource.IsCancellationRequested)
            {
                // The percentage is forced to 100 before InstallFinished, whatever the installer
                // last reported.
                ChangePercentage(100);
                InstallFinished?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                InstallFailed?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>Asks the installer to stop; it then fails.</summary>
        public void Stop()
        {
            // Once a stop has been requested, later calls return without cancelling or raising
            // StopRequested.
            if (_stopSource.IsCancellationRequested)
                return;
            _stopSource.Cancel();
            StopRequested?.Invoke(this, EventArgs.Empty);
        }

        public void ChangeStatus(AbstractInstallStatus status)
        {
            // The status object is replaced, not updated, so listeners read Status again when
            // StatusChanged fires.
            _status = status;
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Asks the ValidateFailed handlers about a file another task checked.</summary>
        public void RaiseValidateFailed(ValidateFailedCallbackEventArgs e) => ValidateFailed?.Invoke(this, e);

        public void ChangePercentage(double percentage)
        {
            // Clamped to 0..100, so 150 becomes 100 and -5 becomes 0.
            _percentage = Math.Max(0, Math.Min(100, percentage));
            PercentageChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Downloads <paramref name="url"/> to <paramref name="path"/>, showing a
        /// <see cref="DownloadStatus"/>; with an expected hash (SHA-1 of 20 bytes or SHA-256 of 32)
        /// the file is checked and, on a mismatch, the ValidateFailed handlers decide. The task's
        /// percentage runs from <paramref name="fromPercentage"/> to <paramref name="toPercentage"/>.</summary>
        public async Task<bool> DownloadFileAsync(string url, string path, byte[]? expectedHash, double fromPercentage, double toPercentage, CancellationToken token, DownloadStatus? shownStatus = null)
        {
            // Creates the target's folder first, since the FileStream below does not create
            // folders.
            string? directory = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            // When WTCore.CheckFileHashIfExist is set, a file already on disk with the expected
            // hash is kept, the download is skipped and the percentage jumps to toPercentage.
            if (expectedHash is not null && WTCore.CheckFileHashIfExist && File.Exists(path) && HashEquals(ComputeHash(path, expectedHash.Length), expectedHash))
            {
                ChangePercentage(toPercentage);
                return true;
            }
            while (true)
            {
                // Each attempt gets a fresh DownloadStatus, unless the caller gave one, in which
                // case every retry reuses it.
                DownloadStatus status = shownStatus ?? new DownloadStatus(url);
                ChangeStatus(status);
                // Download failures such as a bad HTTP status or a stalled read throw out of this
                // method instead of returning false.
                await DownloadCoreAsync(url, path, status, fromPercentage, toPercentage, token).ConfigureAwait(false);
                // Without an expected hash, any completed download counts as good.
                if (expectedHash is null)
                    return true;
                ChangeStatus(new ValidatingStatus(path));
                // Hashes with the algorithm that matches the expected hash's length.
                byte[] actual = ComputeHash(path, expectedHash.Length);
                if (HashEquals(actual, expectedHash))
                    return true;
                var args = new ValidateFailedCallbackEventArgs(path, expectedHash, actual);
                // With no handlers, Result stays Cancel and the method returns false.
                ValidateFailed?.Invoke(this, args);
                switch (args.Result)
                {
                    case ValidateFailedCallbackEventArgs.Decision.Retry:
                        // Downloads over the same file and checks it again, for as long as the
                        // handlers keep answering Retry.
                        continue;
                    case ValidateFailedCallbackEventArgs.Decision.Ignore:
                        // Keeps the mismatching file and reports success.
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Streams the response into the file chunk by chunk, so the file is not held in memory
        /// whole. It updates both the download's own percentage and the task's.
        /// </summary>
        private async Task DownloadCoreAsync(string url, string path, DownloadStatus status, double fromPercentage, double toPercentage, CancellationToken token)
        {
            using HttpResponseMessage response = await WTCore.HttpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
            // A non-success status code throws HttpRequestException here, before the file is
            // created.
            response.EnsureSuccessStatusCode();
            // Null when the server sends no Content-Length; no percentages are reported then.
            long? length = response.Content.Headers.ContentLength;
            using Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            using FileStream target = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);
            byte[] buffer = new byte[81920];
            long received = 0;
            while (true)
            {
                // A new linked source for each read makes WTCore.CDCDownloadTimeout a limit on
                // each read, not on the whole download. Either that timeout or the caller's token
                // cancels the read with an OperationCanceledException.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                timeout.CancelAfter(WTCore.CDCDownloadTimeout);
                int read = await source.ReadAsync(buffer, 0, buffer.Length, timeout.Token).ConfigureAwait(false);
                // A read of 0 bytes means the response body has ended.
                if (read <= 0)
                    break;
                await target.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
                received += read;
                // The lifted comparison is false for a null length, so unknown sizes skip this
                // block.
                if (length > 0)
                {
                    // With a range of 10 to 50 and 500 of 1000 bytes received, the fraction is
                    // 0.5, the status shows 50 and the task 10 + 40 x 0.5 = 30.
                    double fraction = (double)received / length.Value;
                    status.Percentage = fraction * 100;
                    ChangePercentage(fromPercentage + (toPercentage - fromPercentage) * fraction);
                }
            }
        }

        /// <summary>
        /// Chooses SHA-1 for a length of 20 and SHA-256 for any other length. A length that fits
        /// neither then fails the length check in HashEquals.
        /// </summary>
        public static byte[] ComputeHash(string path, int hashLength)
        {
            using HashAlgorithm algorithm = hashLength == 20 ? SHA1.Create() : (HashAlgorithm)SHA256.Create();
            using FileStream stream = File.OpenRead(path);
            return algorithm.ComputeHash(stream);
        }

        /// <summary>
        /// Compares byte by byte, and arrays of different lengths never match.
        /// </summary>
        private static bool HashEquals(byte[] a, byte[] b)
        {
            if (a.Length != b.Length)
                return false;
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                    return false;
            }
            return true;
        }

        /// <summary>Turns hexadecimal digits into bytes; null for null or malformed text.</summary>
        public static byte[]? ParseHash(string? hex)
        {
            // Two digits make one byte, so an odd count cannot be parsed. An empty string gives an
            // empty array, not null.
            if (hex is null || (hex.Length & 1) != 0)
                return null;
            byte[] result = new byte[hex.Length / 2];
            for (int i = 0; i < result.Length; i++)
            {
                // Parses each pair, so "0aFF" gives 0x0A and 0xFF. A pair that does not parse as
                // hex makes the whole result null.
                if (!byte.TryParse(hex.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber, null, out result[i]))
                    return null;
            }
            return result;
        }

        /// <summary>Runs an installer program, showing <paramref name="shownStatus"/>, or a
        /// <see cref="ProcessStatus"/> with its output; true when it exits with 0. Stopping the task
        /// kills it.</summary>
        public async Task<bool> RunProcessAsync(string fileName, string arguments, string workingDirectory, CancellationToken token, Action<string>? onOutput = null, AbstractInstallStatus? shownStatus = null)
        {
            // Created even when shownStatus is given, so output lines still go to a ProcessStatus,
            // though not one the task shows.
            var status = new ProcessStatus();
            ChangeStatus(shownStatus ?? status);
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = workingDirectory,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            using Process process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
            // Completed by the Exited event, which EnableRaisingEvents turns on. Awaiting it frees
            // the thread while the program runs.
            var exited = new TaskCompletionSource<bool>();
            process.OutputDataReceived += (_, e) =>
            {
                // A null line marks the end of the stream and is not passed on.
                if (e.Data is null)
                    return;
                status.OnMessageReceived(e.Data, false);
                // Only standard output goes to onOutput; error lines reach the status alone.
                onOutput?.Invoke(e.Data);
            };
            process.ErrorDataReceived += (_, e) =>
            {
                if (e.Data is not null)
                    status.OnMessageReceived(e.Data, true);
            };
            process.Exited += (_, _) => exited.TrySetResult(true);
            // When Start returns false, no new process was started, and that counts as failure.
            if (!process.Start())
                return false;
            // Reading starts only after Start, because the asynchronous line readers need a
            // started process.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // While the program runs, stopping the task kills it. The registration is disposed
            // once the process has exited.
            using (token.Register(() =>
            {
                try
                {
                    // Kill throws InvalidOperationException when the process has already exited;
                    // that exception is ignored.
                    process.Kill();
                }
                catch (InvalidOperationException)
                {
                }
            }))
            {
                await exited.Task.ConfigureAwait(false);
            }
            // The wait with no argument also waits until the redirected output has been read to
            // its end, so every line has been handled before the method returns.
            process.WaitForExit();
            // A cancelled run is a failure even if the program exited with 0.
            return !token.IsCancellationRequested && process.ExitCode == 0;
        }

        public void Dispose()
        {
            // Disposes the stop source. Stop must not be called afterwards, since Cancel on a
            // disposed source throws ObjectDisposedException.
            _stopSource.Dispose();
        }
    }

    /// <summary>
    /// An install task that may ask the user for a file.
    /// </summary>
    public class ExtraFeaturedInstallTask : InstallTask
    {
        /// <summary>What the file asked for is and where the dialog opens; the handler answers
        /// with <see cref="SetFilename"/> before it returns.</summary>
        public sealed class FileChooseCallbackEventArgs : EventArgs
        {
            public FileChooseCallbackEventArgs(string fileTypeName, string fileTypeFilter, string initialDirectory)
            {
                FileTypeName = fileTypeName;
                FileTypeFilter = fileTypeFilter;
                InitialDirectory = initialDirectory;
            }

            public string FileTypeName { get; }

            public string FileTypeFilter { get; }

            public string InitialDirectory { get; }

            /// <summary>
            /// Stays null until a handler calls SetFilename.
            /// </summary>
            public string? Filename { get; private set; }

            public void SetFilename(string filename) => Filename = filename;
        }

        public ExtraFeaturedInstallTask(Server owner, string version, Func<InstallTask, CancellationToken, ValueTask<bool>> installer)
            : base(owner, version, installer)
        {
        }

        public event EventHandler<FileChooseCallbackEventArgs>? FileChoose;

        /// <summary>Asks the handlers for a file; null when none was chosen.</summary>
        public string? ChooseFile(string fileTypeName, string fileTypeFilter, string initialDirectory)
        {
            var args = new FileChooseCallbackEventArgs(fileTypeName, fileTypeFilter, initialDirectory);
            // With no handlers, or none that answers, the result is null. With several, the last
            // SetFilename wins.
            FileChoose?.Invoke(this, args);
            return args.Filename;
        }
    }
}
