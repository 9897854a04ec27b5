/*
 * Base for persisted scheduled tasks, each kept in one UTF-8 text file named after the task. The
 * file starts with a !type= line, then !key=value lines from the summary and the subclass's
 * SaveInternal, then an !executeType= line; after that, the executor reads or writes the rest of
 * the stream. Create and Load build instances, TryReload refreshes one from disk, and Save writes
 * only when the task is dirty or forced. ScheduledTask<T> adds a per-subclass TypeId and a
 * same-type CopyTo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

using LorriVo.Common;
using LorriVo.Common.Extensions;
using LorriVo.Windows.Scheduling.Executors;
using LorriVo.Windows.Scheduling.Helpers;

namespace LorriVo.Windows.Scheduling.Tasks
{
    internal abstract class ScheduledTask
    {
        private const string TypeHeader = "!type=";
        private const string CommandExecutorTypeHeader = "!executeType=";

        private static readonly int TypeHeaderLength = TypeHeader.Length;

        public string Name { get; private set; }
        public string Summary { get; set; }
        public TaskExecutor Executor { get; set; }
        /// <summary>
        /// Set on creation, by CopyTo and by MarkAsDirty, and cleared by Save; while it is unset,
        /// Save does nothing unless forced.
        /// </summary>
        private bool _isDirty;

        public abstract string GetTypeId();

        public virtual void CopyTo(ScheduledTask task)
        {
            task.Summary = Summary;
            task.Executor = Executor;
            task.MarkAsDirty();
        }

        public static T Create<T>(string name, string description, TaskExecutor executor) where T : ScheduledTask, new()
        {
            ScheduledTask task;
            // A blank name, a type with no registered id, or a name containing any of
            // Path.GetInvalidFileNameChars gives null. The name is later passed to GetTaskFilePath
            // to build the task's file path.
            if (string.IsNullOrWhiteSpace(name) || ScheduledTaskTypeRegister.GetTypeIdFromType(typeof(T)) is null)
            {
                task = null;
            }
            else if (name.Contains(Path.GetInvalidFileNameChars()))
            {
                task = null;
            }
            else
            {
                task = new T();
                task.Name = name;
                task.Summary = description;
                // A missing executor becomes EmptyTaskExecutor.Instance, which Save refuses to
                // write, so the new task, though dirty, is not persisted until a real executor is
                // set.
                task.Executor = executor ?? EmptyTaskExecutor.Instance;
                task._isDirty = true;
            }
            return (T)task;
        }
        public static ScheduledTask Create(Type type, string name, string description, TaskExecutor executor = null)
        {
            // Unlike the generic overload, this one checks at run time that the type derives from
            // ScheduledTask.
            if (type is null || !type.IsSubclassOf(typeof(ScheduledTask)))
            {
                return null;
            }
            if (string.IsNullOrWhiteSpace(name) || ScheduledTaskTypeRegister.GetTypeIdFromType(type) is null)
            {
                return null;
            }
            if (name.Contains(Path.GetInvalidFileNameChars()))
            {
                return null;
            }
            ScheduledTask task = Activator.CreateInstance(type) as ScheduledTask;
            task.Name = name;
            task.Summary = description;
            task.Executor = executor ?? EmptyTaskExecutor.Instance;
            task._isDirty = true;
            return task;
        }
        public static ScheduledTask Load(string path)
        {
            FileInfo fileInfo = new FileInfo(path);
            string name;
            if (fileInfo.Exists)
            {
                // The task name is the file name minus its last extension: "night.run.task" gives
                // "night.run", while ".task" leaves an empty name that fails the load.
                name = fileInfo.Name;
                int idx = name.LastIndexOf('.');
                if (idx >= 0)
                {
                    name = name.Substring(0, idx);
                }
                if (string.IsNullOrEmpty(name))
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
            StreamReader reader;
            try
            {
                // Detects a byte order mark, and leaveOpen set to false makes disposing the reader
                // also close the FileStream.
                reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read), Encoding.UTF8, true, 4096, false);
            }
            catch (Exception)
            {
                return null;
            }
            string typeString = reader.ReadLine();
            if (typeString is null || !typeString.StartsWith(TypeHeader))
            {
                reader.Close();
                reader.Dispose();
                return null;
            }
            Type type = ScheduledTaskTypeRegister.GetTypeFromTypeId(typeString.Substring(TypeHeaderLength));
            if (!(Activator.CreateInstance(type) is ScheduledTask task))
            {
                reader.Close();
                reader.Dispose();
                return null;
            }
            // LoadInternal closes the reader on each of its returns.
            task.Name = name;
            if (!task.LoadInternal(reader))
            {
                return null;
            }
            return task;
        }
        public bool TryReload(out ScheduledTask task)
        {
            task = this;
            string filePath = ScheduledTaskHelper.GetTaskFilePath(Name);
            if (!File.Exists(filePath))
            {
                return false;
            }
            StreamReader reader;
            try
            {
                reader = new StreamReader(new FileStream(filePath, FileMode.Open, FileAccess.Read), Encoding.UTF8, true, 4096, false);
            }
            catch (Exception)
            {
                return false;
            }
            string typeString = reader.ReadLine();
            if (typeString is null || !typeString.StartsWith(TypeHeader))
            {
                reader.Close();
                reader.Dispose();
                return false;
            }
            // A different type id cannot be loaded into this object, so the file is reopened
            // through Load and the new instance is handed back in task.
            if (!string.Equals(typeString.Substring(TypeHeaderLength), GetTypeId()))
            {
                reader.Close();
                reader.Dispose();
                ScheduledTask loadedTask = Load(filePath);
                if (loadedTask is null)
                {
                    return false;
                }
                task = loadedTask;
                return true;
            }
            // Kept so that a failed in-place reload puts these three values back.
            bool backupIsDirty = _isDirty;
            string backupSummary = Summary;
            TaskExecutor backupExecutor = Executor;
            if (!LoadInternal(reader))
            {
                _isDirty = backupIsDirty;
                Summary = backupSummary;
                Executor = backupExecutor;
                return false;
            }
            return true;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private bool LoadInternal(StreamReader reader)
        {
            TaskExecutor executor = null;
            Dictionary<string, string> dict = new Dictionary<string, string>();
            // Lines that do not start with '!', or that have an empty key, are skipped. The key
            // ends at the first '=', so "!main_filter=a=b" stores main_filter = "a=b", and a
            // repeated key keeps its last value.
            for (string line = reader.ReadLine(); line is not null; line = reader.ReadLine())
            {
                if (line?.Length > 0 && line[0] == '!')
                {
                    int idx = line.IndexOf('=');
                    if (idx > 1)
                    {
                        string value = line.Substring(idx + 1);
                        // This line ends the key section; every later line is left in the reader
                        // for the executor's own Load.
                        if (line.StartsWith(CommandExecutorTypeHeader))
                        {
                            executor = TaskExecutor.Create(TaskExecutorTypeRegister.GetTypeFromTypeId(value));
                            break;
                        }
                        else
                        {
                            dict[line.Substring(1, idx - 1)] = value;
                        }
                    }
                }
            }
            // A missing executeType line, or a null result from TaskExecutor.Create, fails the
            // load.
            if (executor is null)
            {
                reader.Close();
                reader.Dispose();
                return false;
            }
            bool loadTaskResult;
            try
            {
                // Subclass parse exceptions are logged and count as a failed load, as when
                // SystemTimeScheduledTask indexes a missing key.
                loadTaskResult = LoadInternal(dict);
            }
            catch (Exception e)
            {
                Program.LogUnhandledException(e, false);
                loadTaskResult = false;
            }
            if (!loadTaskResult)
            {
                reader.Close();
                reader.Dispose();
                return false;
            }
            try
            {
                // An executor that throws while reading is logged, yet the load still succeeds
                // with that executor.
                executor.Load(reader);
            }
            catch (Exception e)
            {
                Program.LogUnhandledException(e, false);
            }
            // Falls back to a description key when summary is absent.
            string summary = dict.GetOrDefault("summary");
            if (summary is null)
            {
                summary = dict.GetOrDefault("description");
            }
            Summary = summary;
            Executor = executor;
            reader.Close();
            reader.Dispose();
            return true;
        }
        public void Save(bool force)
        {
            if (!_isDirty && !force)
            {
                return;
            }
            TaskExecutor executor = Executor;
            // Tasks without a real executor are never written, so any existing file stays as it
            // was.
            if (executor is null || executor is EmptyTaskExecutor)
            {
                return;
            }
            _isDirty = false;
            Dictionary<string, string> dict = new Dictionary<string, string>();
            string summary = Summary;
            if (summary is not null)
            {
                dict["summary"] = summary;
            }
            try
            {
                SaveInternal(dict);
            }
            catch (Exception e)
            {
                Program.LogUnhandledException(e, false);
                return;
            }
            StreamWriter writer;
            try
            {
                // FileMode.Create replaces an existing file, and other readers may still open it
                // while it is being written.
                writer = new StreamWriter(new FileStream(ScheduledTaskHelper.GetTaskFilePath(Name), FileMode.Create, FileAccess.ReadWrite, FileShare.Read), Encoding.UTF8, 4096, false);
            }
            catch (Exception)
            {
                return;
            }
            writer.Write(TypeHeader);
            writer.WriteLine(GetTypeId());
            foreach (KeyValuePair<string, string> pair in dict)
            {
                writer.Write('!');
                writer.Write(pair.Key);
                writer.Write('=');
                writer.WriteLine(pair.Value);
            }
            writer.Write(CommandExecutorTypeHeader);
            writer.WriteLine(executor.GetTypeId());
            writer.Flush();
            try
            {
                Executor.Save(writer);
            }
            catch (Exception e)
            {
                Program.LogUnhandledException(e, false);
            }
            writer.Close();
            writer.Dispose();
        }

        public void MarkAsDirty()
        {
            _isDirty = true;
        }

        protected abstract bool LoadInternal(Dictionary<string, string> dict);
        protected abstract void SaveInternal(Dictionary<string, string> dict);

        protected ScheduledTask() { }
    }
    /// <summary>
    /// TypeId is a separate static for each closed ScheduledTask&lt;T&gt;, so each subclass sets
    /// its own in a static constructor.
    /// </summary>
    internal abstract class ScheduledTask<T> : ScheduledTask where T : ScheduledTask<T>
    {
        public static string TypeId { get; protected set; }
        public override string GetTypeId()
            => TypeId;
        /// <summary>
        /// Copies only into a task of the same type T; any other target is left unchanged and is
        /// not marked dirty.
        /// </summary>
        public override void CopyTo(ScheduledTask task)
        {
            if (task is T scheduledTask)
            {
                CopyToInternal(scheduledTask);
            }
        }
        /// <summary>
        /// Subclass overrides call this first so that Summary, Executor and the dirty mark are
        /// copied; Name is never copied.
        /// </summary>
        protected virtual void CopyToInternal(T task)
        {
            base.CopyTo(task);
        }

        protected ScheduledTask() { }
    }
    /// <summary>
    /// For tasks with no settings of their own: loading always succeeds and saving adds no keys, so
    /// their files hold only the type, summary and executor lines plus the executor's data.
    /// </summary>
    internal abstract class SimpleScheduledTask<T> : ScheduledTask<T> where T : SimpleScheduledTask<T>
    {
        protected override bool LoadInternal(Dictionary<string, string> dict) => true;
        protected override void SaveInternal(Dictionary<string, string> dict) { }

        protected SimpleScheduledTask() { }
    }
}
