using System;
using System.IO;
using System.Text;

namespace LorriVo.Windows.Scheduling.Executors
{
    /// <summary>
    /// What a scheduled task does when it is triggered. An executor keeps its settings in the task
    /// file after the task's own lines.
    /// </summary>
    internal abstract class TaskExecutor
    {
        /// <summary>A new executor of <paramref name="type"/>; null when it is no executor type.</summary>
        public static TaskExecutor Create(Type type)
        {
            if (type is null || !type.IsSubclassOf(typeof(TaskExecutor)))
            {
                return null;
            }
            return Activator.CreateInstance(type, true) as TaskExecutor;
        }

        public abstract string GetTypeId();

        /// <summary>Runs the executor for the server of <paramref name="runtimeObject"/>; a built-in
        /// executor gets the object it acts on in <paramref name="handledObject"/>.</summary>
        public abstract void Run(ServerRuntimeObject runtimeObject, object handledObject);

        public virtual void Load(StreamReader reader)
        {
        }

        public virtual void Save(StreamWriter writer)
        {
        }

        /// <summary>Puts the runtime property of each "%name%" in <paramref name="text"/> in its place;
        /// "%%" stands for "%".</summary>
        public static string ExpandRuntimeProperties(string text, ServerRuntimeObject runtimeObject)
        {
            if (text is null || text.IndexOf('%') < 0 || runtimeObject is null)
            {
                return text;
            }
            StringBuilder builder = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                int end = c == '%' ? text.IndexOf('%', i + 1) : -1;
                if (end < 0)
                {
                    builder.Append(c);
                    continue;
                }
                string name = text.Substring(i + 1, end - i - 1);
                builder.Append(name.Length == 0 ? "%" : runtimeObject.GetRuntimeProperty(name));
                i = end;
            }
            return builder.ToString();
        }
    }

    internal abstract class TaskExecutor<T> : TaskExecutor where T : TaskExecutor<T>
    {
        public static string TypeId { get; protected set; }

        public override string GetTypeId() => TypeId;
    }

    internal enum BuiltinTaskExecutorType
    {
        ServerConsole,
        ServerControl,
        ConsoleCommand,
    }

    /// <summary>
    /// An executor that acts on the server's console window or process, which the console hands it.
    /// </summary>
    internal interface IBuiltinTaskExecutor
    {
        BuiltinTaskExecutorType GetBuiltinExecutorType();
    }

    /// <summary>
    /// The executor of a task with nothing to do; such a task is not saved.
    /// </summary>
    internal sealed class EmptyTaskExecutor : TaskExecutor<EmptyTaskExecutor>
    {
        public static EmptyTaskExecutor Instance { get; } = new EmptyTaskExecutor();

        static EmptyTaskExecutor()
        {
            TypeId = "empty";
        }

        private EmptyTaskExecutor()
        {
        }

        public override void Run(ServerRuntimeObject runtimeObject, object handledObject)
        {
        }
    }
}
