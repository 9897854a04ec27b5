using System;
using System.IO;
using System.Threading;

namespace LorriVo.Common.Windows.Helpers
{
    public static class ThreadHelper
    {
        /// <summary>Names the current thread, for the debugger and for the system.</summary>
        public static void SetCurrentThreadName(string name)
        {
            Thread thread = Thread.CurrentThread;
            if (thread.Name is null)
                thread.Name = name;
            SetCurrentThreadNameInWin32(name);
        }

        /// <summary>Gives the system's own thread name (on Linux, the task's comm, at most 15 bytes);
        /// nothing happens where the system keeps none.</summary>
        public static void SetCurrentThreadNameInWin32(string? name)
        {
            if (string.IsNullOrEmpty(name) || Environment.OSVersion.Platform != PlatformID.Unix)
                return;
            try
            {
                File.WriteAllText("/proc/thread-self/comm", name!.Length > 15 ? name.Substring(0, 15) : name);
            }
            catch (Exception)
            {
            }
        }
    }
}
