using System.Collections.Generic;
using System.IO;

using LorriVo.Windows.Native;

namespace LorriVo.Windows.NativeHelpers
{
    /// <summary>
    /// A server's process together with the processes it started, such as the Java a batch file
    /// runs.
    /// </summary>
    internal sealed class LocalWin32ProcessTree : LocalWin32ProcessBase
    {
        /// <summary>The processes of the tree, the root first, each opened anew for the caller to
        /// dispose.</summary>
        public Win32NativeProcess[] GetProcesses()
        {
            var result = new List<Win32NativeProcess>();
            if (IsAlive)
                AddTree((uint)Id, result);
            return result.ToArray();
        }

        private static void AddTree(uint processId, List<Win32NativeProcess> result)
        {
            Win32NativeProcess? process = Win32NativeProcess.OpenExists(processId);
            if (process is null)
                return;
            result.Add(process);
            string taskDirectory = $"/proc/{processId}/task";
            if (!Directory.Exists(taskDirectory))
                return;
            foreach (string task in Directory.GetDirectories(taskDirectory))
            {
                string childrenFile = Path.Combine(task, "children");
                if (!File.Exists(childrenFile))
                    continue;
                foreach (string child in File.ReadAllText(childrenFile).Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries))
                {
                    if (uint.TryParse(child, out uint childId))
                        AddTree(childId, result);
                }
            }
        }
    }
}
