/*
 * Two task executors that keep their settings as plain lines of the task file. One sends each line
 * as a command to a running server process; the other writes its lines to a temporary batch or
 * shell script and runs it to completion. Both expand %name% runtime properties in each line
 * first, and they share one pair of helpers for reading and writing lines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using LorriVo.Core.Runtime;

namespace LorriVo.Windows.Scheduling.Executors
{
    /// <summary>
    /// Sends its commands, one a line, to the server's console.
    /// </summary>
    internal sealed class ConsoleCommandTaskExecutor : TaskExecutor<ConsoleCommandTaskExecutor>, IBuiltinTaskExecutor
    {
        static ConsoleCommandTaskExecutor()
        {
            TypeId = "console_command";
        }

        public string[] Commands { get; set; } = Array.Empty<string>();

        public BuiltinTaskExecutorType GetBuiltinExecutorType() => BuiltinTaskExecutorType.ConsoleCommand;

        public override void Run(ServerRuntimeObject runtimeObject, object handledObject)
        {
            // Nothing is sent when the handled object is not a process or is not alive.
            if (!(handledObject is IProcess process) || !process.IsAlive)
            {
                return;
            }
            foreach (string command in Commands)
            {
                // Empty lines are skipped, so a blank line kept in the file sends no command.
                if (!string.IsNullOrEmpty(command))
                {
                    process.InputCommand(ExpandRuntimeProperties(command, runtimeObject));
                }
            }
        }

        public override void Load(StreamReader reader) => Commands = ReadLines(reader);

        public override void Save(StreamWriter writer) => WriteLines(writer, Commands);

        internal static string[] ReadLines(StreamReader reader)
        {
            List<string> lines = new List<string>();
            // Every line left in the reader is taken, empty ones included, until ReadLine returns
            // null at the end.
            for (string line = reader.ReadLine(); line is not null; line = reader.ReadLine())
            {
                lines.Add(line);
            }
            return lines.ToArray();
        }

        internal static void WriteLines(StreamWriter writer, string[] lines)
        {
            foreach (string line in lines)
            {
                writer.WriteLine(line);
            }
        }
    }

    /// <summary>
    /// Runs its lines as a batch script (a shell script where there is no cmd) in the server's
    /// folder.
    /// </summary>
    internal sealed class BatchScriptTaskExecutor : TaskExecutor<BatchScriptTaskExecutor>
    {
        static BatchScriptTaskExecutor()
        {
            TypeId = "batch_script";
        }

        public string[] Scripts { get; set; } = Array.Empty<string>();

        public override void Run(ServerRuntimeObject runtimeObject, object handledObject)
        {
            // The platform chooses the extension, the line ending and the interpreter: cmd.exe /c
            // with a .bat on Windows, /bin/sh with a .sh anywhere else.
            bool isWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            // A new GUID in the name keeps two runs at the same time from writing the same file.
            string scriptPath = Path.Combine(Path.GetTempPath(), "lorrivo_task_" + Guid.NewGuid().ToString("N") + (isWindows ? ".bat" : ".sh"));
            StringBuilder script = new StringBuilder();
            foreach (string line in Scripts)
            {
                script.Append(ExpandRuntimeProperties(line, runtimeObject)).Append(isWindows ? "\r\n" : "\n");
            }
            File.WriteAllText(scriptPath, script.ToString());
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(isWindows ? "cmd.exe" : "/bin/sh", isWindows ? $"/c \"{scriptPath}\"" : $"\"{scriptPath}\"")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = runtimeObject?.Server?.ServerDirectory ?? Environment.CurrentDirectory,
                };
                using Process process = Process.Start(startInfo);
                // Run blocks until the script ends; when Process.Start returns null there is
                // nothing to wait for.
                process?.WaitForExit();
            }
            finally
            {
                // The script is deleted even when starting it throws.
                File.Delete(scriptPath);
            }
        }

        public override void Load(StreamReader reader) => Scripts = ConsoleCommandTaskExecutor.ReadLines(reader);

        public override void Save(StreamWriter writer) => ConsoleCommandTaskExecutor.WriteLines(writer, Scripts);
    }
}
