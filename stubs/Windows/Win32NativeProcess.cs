// Stand-in for the Windows process API behind Win32NativeProcess and FileUsingHandler: a process
// of System.Diagnostics.Process, with its figures read from /proc.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using LorriVo.Common.IO;
using LorriVo.Common.Text;

namespace LorriVo.Windows.Native
{
    public sealed class Win32NativeProcess : IDisposable
    {
        private readonly Process _process;
        private readonly uint _id;
        private IntPtr _handle;

        private Win32NativeProcess(Process process)
        {
            _process = process;
            _id = (uint)process.Id;
            _handle = HandleTable.Add(this);
        }

        public static Win32NativeProcess Current => new Win32NativeProcess(Process.GetCurrentProcess());

        /// <summary>Starts <paramref name="fileName"/>; with <paramref name="redirectOutput"/> its output
        /// and error streams are read through <see cref="Out"/> and <see cref="Error"/>. Null when it
        /// cannot start.</summary>
        public static Win32NativeProcess? Create(string fileName, string arguments, string? workingDirectory, Encoding encoding, bool redirectOutput)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = workingDirectory ?? Environment.CurrentDirectory,
                RedirectStandardOutput = redirectOutput,
                RedirectStandardError = redirectOutput,
                RedirectStandardInput = redirectOutput,
            };
            if (redirectOutput)
            {
                startInfo.StandardOutputEncoding = encoding;
                startInfo.StandardErrorEncoding = encoding;
            }
            try
            {
                Process? process = Process.Start(startInfo);
                return process is null ? null : new Win32NativeProcess(process);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>The process behind a handle of this stand-in, or null.</summary>
        public static Win32NativeProcess? OpenExists(IntPtr handle, bool inheritable)
        {
            Win32NativeProcess? source = HandleTable.Get<Win32NativeProcess>(handle);
            return source is null ? null : OpenExists(source._id);
        }

        public static Win32NativeProcess? OpenExists(uint processId)
        {
            try
            {
                return new Win32NativeProcess(Process.GetProcessById((int)processId));
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        public uint Id => _id;

        public IntPtr Handle => _handle;

        /// <summary>The full path of the process's program (/proc/PID/exe).</summary>
        public string ImageName
        {
            get
            {
                try
                {
                    return ProcFs.ReadLink($"/proc/{_id}/exe") ?? _process.MainModule?.FileName ?? _process.ProcessName;
                }
                catch (Exception)
                {
                    return _process.ProcessName;
                }
            }
        }

        public bool IsAlive
        {
            get
            {
                try
                {
                    return !_process.HasExited;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        public IStreamReader Out => new LineReader(_process.StandardOutput);

        public IStreamReader Error => new LineReader(_process.StandardError);

        /// <summary>The process's input, when its streams are redirected.</summary>
        public TextWriter In => _process.StandardInput;

        public void Terminate()
        {
            try
            {
                if (!_process.HasExited)
                    _process.Kill();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Whether the process ended within <paramref name="milliseconds"/>.</summary>
        public Task<bool> WaitForExitAsync(int milliseconds) => Task.Run(() => _process.WaitForExit(milliseconds));

        public Task WaitForExitAsync() => Task.Run(() => _process.WaitForExit());

        /// <summary>The private memory is the resident anonymous memory and its swapped part.</summary>
        public bool TryQueryMemoryCounterEx(out ProcessMemoryCounterEx counter)
        {
            counter = default;
            if (!ProcFs.TryReadKiBFigures($"/proc/{_id}/status", out Dictionary<string, ulong> figures))
                return false;
            ulong Bytes(string key) => figures.TryGetValue(key, out ulong kib) ? kib * 1024 : 0;
            counter.WorkingSetSize = (nuint)Bytes("VmRSS");
            counter.PeakWorkingSetSize = (nuint)Bytes("VmHWM");
            counter.PrivateUsage = (nuint)(Bytes("RssAnon") + Bytes("VmSwap"));
            counter.PagefileUsage = counter.PrivateUsage;
            return true;
        }

        public void Dispose()
        {
            IntPtr handle = _handle;
            _handle = IntPtr.Zero;
            if (handle != IntPtr.Zero)
                HandleTable.Remove(handle);
        }

        private sealed class LineReader : IStreamReader
        {
            private readonly StreamReader _reader;

            public LineReader(StreamReader reader) => _reader = reader;

            public async Task<StringBase?> ReadLineAsStringBaseAsync()
            {
                string? line = await _reader.ReadLineAsync().ConfigureAwait(false);
                return line is null ? null : StringBase.Create(line);
            }
        }
    }

    public static class FileUsingHandler
    {
        /// <summary>Another process of the program <paramref name="imageName"/> that holds
        /// <paramref name="path"/> open (found through /proc/PID/fd), or null.</summary>
        public static Win32NativeProcess? GetProcessUsingSpecificFile(string path, string imageName)
        {
            string fullPath = Path.GetFullPath(path);
            int self = Process.GetCurrentProcess().Id;
            foreach (string directory in Directory.GetDirectories("/proc"))
            {
                if (!int.TryParse(Path.GetFileName(directory), out int processId) || processId == self)
                    continue;
                try
                {
                    string? image = ProcFs.ReadLink(directory + "/exe");
                    if (image is null || !string.Equals(Path.GetFileName(image), imageName, StringComparison.Ordinal))
                        continue;
                    foreach (string fd in Directory.GetFiles(directory + "/fd"))
                    {
                        if (ProcFs.ReadLink(fd) == fullPath)
                            return Win32NativeProcess.OpenExists((uint)processId);
                    }
                }
                catch (Exception)
                {
                }
            }
            return null;
        }
    }
}
