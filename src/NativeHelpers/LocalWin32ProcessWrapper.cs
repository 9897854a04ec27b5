/*
 * Starts a server's process with UTF-8 redirected streams, raises its output and error lines as
 * events as they arrive, and lets callers send it commands, kill it or get it as a CLR process.
 * StartProcess reads both streams and waits for the exit side by side, and ProcessEnded is raised
 * only once all three have finished. One field holds the current process, and each new start
 * replaces it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;

using LorriVo.Common.IO;
using LorriVo.Common.Text;
using LorriVo.Core.Runtime;
using LorriVo.Windows.Native;

namespace LorriVo.Windows.NativeHelpers
{
    /// <summary>
    /// A server's process on this machine. It is started again for every run; its output and error
    /// lines are raised as they come, as <see cref="StringBase"/> through MessageReceived2 and as
    /// strings through MessageReceived.
    /// </summary>
    internal sealed class LocalWin32ProcessWrapper : LocalWin32ProcessBase
    {
    }

    /// <summary>What the process wrapper and the process tree share: one process they start and read.</summary>
    internal abstract class LocalWin32ProcessBase : ILocalProcess
    {
        public sealed class MessageReceived2EventArgs : EventArgs
        {
            public MessageReceived2EventArgs(StringBase message, bool isError)
            {
                Message = message;
                IsError = isError;
            }

            public StringBase Message { get; }

            public bool IsError { get; }
        }

        private Win32NativeProcess? _process;
        private DateTime _startTime;

        public event EventHandler? ProcessStarted;
        public event EventHandler? ProcessEnded;
        public event MessageReceivedEventHandler? MessageReceived;
        public event EventHandler<MessageReceived2EventArgs>? MessageReceived2;

        public int Id => (int)(_process?.Id ?? 0U);

        public bool IsAlive => _process?.IsAlive ?? false;

        public DateTime StartTime => _startTime;

        public bool StartProcess(string fileName, string arguments, string workingDirectory)
        {
            // A start while the process still runs is refused with false, so the base owns at most
            // one live process.
            if (IsAlive)
                return false;
            Win32NativeProcess? process = Win32NativeProcess.Create(fileName, arguments, workingDirectory, Encoding.UTF8, true);
            if (process is null)
                return false;
            // The handle of the earlier, ended run is disposed only after the new process exists,
            // so a failed start keeps the old one.
            _process?.Dispose();
            _process = process;
            _startTime = DateTime.Now;
            ProcessStarted?.Invoke(this, EventArgs.Empty);
            // The method does not await the task and returns at once. ProcessEnded waits for both
            // streams to reach their end as well as for the exit, so no output line is raised
            // after it.
            Task.WhenAll(ReadLinesAsync(process.Out, false), ReadLinesAsync(process.Error, true), process.WaitForExitAsync())
                .ContinueWith(_ =>
                {
                    try
                    {
                        ProcessEnded?.Invoke(this, EventArgs.Empty);
                    }
                    catch (Exception ex)
                    {
                        // Nothing observes the continuation's task, so an exception from a handler
                        // is logged here.
                        Program.LogUnhandledException(ex);
                    }
                });
            return true;
        }

        private async Task ReadLinesAsync(IStreamReader reader, bool isError)
        {
            StringBase? line;
            // The loop ends when the reader returns null at the end of the stream. Each line is
            // raised first as StringBase, then as a string.
            while ((line = await reader.ReadLineAsStringBaseAsync().ConfigureAwait(false)) is not null)
            {
                MessageReceived2?.Invoke(this, new MessageReceived2EventArgs(line, isError));
                MessageReceived?.Invoke(this, new MessageReceivedEventArgs(line.ToString(), isError));
            }
        }

        public void InputCommand(string command)
        {
            // The process is copied to a local so that a restart cannot swap it between the check
            // and the write.
            Win32NativeProcess? process = _process;
            if (process is null || !process.IsAlive)
                return;
            try
            {
                TextWriter input = process.In;
                input.WriteLine(command);
                input.Flush();
            }
            catch (IOException)
            {
            }
        }

        public void Kill() => _process?.Terminate();

        public Process? AsCLRProcess()
        {
            Win32NativeProcess? process = _process;
            if (process is null || !process.IsAlive)
                return null;
            try
            {
                // GetProcessById throws ArgumentException when no process has the id, for example
                // when it exited after the check, and that case gives null.
                return Process.GetProcessById((int)process.Id);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        public Win32NativeProcess? AsWin32NativeProcess() => _process;
    }
}
