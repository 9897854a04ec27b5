using System;

namespace LorriVo.Core.Runtime
{
    /// <summary>
    /// A line a process wrote to its output (or, with <see cref="IsError"/>, its error) stream.
    /// </summary>
    public class MessageReceivedEventArgs : EventArgs
    {
        public MessageReceivedEventArgs(string message, bool isError)
        {
            Message = message;
            IsError = isError;
        }

        public string Message { get; }

        public bool IsError { get; }
    }

    public delegate void MessageReceivedEventHandler(object sender, MessageReceivedEventArgs e);

    /// <summary>
    /// A server's process: it is started again for every run, and raises its output line by line.
    /// </summary>
    public interface IProcess
    {
        int Id { get; }

        bool IsAlive { get; }

        DateTime StartTime { get; }

        event EventHandler ProcessStarted;

        event EventHandler ProcessEnded;

        event MessageReceivedEventHandler MessageReceived;

        /// <summary>Writes a line to the process's input.</summary>
        void InputCommand(string command);
    }

    /// <summary>
    /// A process on this machine.
    /// </summary>
    public interface ILocalProcess : IProcess
    {
        /// <summary>Starts <paramref name="fileName"/> with <paramref name="arguments"/> in
        /// <paramref name="workingDirectory"/>; false when it is running already or cannot start.</summary>
        bool StartProcess(string fileName, string arguments, string workingDirectory);

        void Kill();

        System.Diagnostics.Process? AsCLRProcess();
    }

    public static class WTServer
    {
        /// <summary>Makes the process object of each server.</summary>
        public static Func<ILocalProcess>? LocalProcessFactory { get; set; }

        /// <summary>Makes the temporary files downloads go to.</summary>
        public static Func<ITempFileInfo>? TempFileFactory { get; set; }
    }
}
