/*
 * Keeps one JSON object per scheduled task in a single JSON property file, keyed by the task's
 * Name. The server-based constructor places that file as .wttask_storage inside the server
 * directory. Reload, Save and Dispose pass straight through to that file.
 */
using System;
using System.IO;
using System.Text.Json.Nodes;
using LorriVo.Core;
using LorriVo.Core.Property;
using LorriVo.Windows.Scheduling.Tasks;

namespace LorriVo.Windows.Scheduling
{
    internal sealed class ScheduledTaskDataStorage : IDisposable
    {
        private readonly JsonPropertyFile _file;

        public ScheduledTaskDataStorage(Server server) : this(Path.Combine(server.ServerDirectory, "./.wttask_storage"))
        {
        }

        public ScheduledTaskDataStorage(string path)
        {
            _file = new JsonPropertyFile(path);
        }

        public JsonObject this[ScheduledTask task]
        {
            // Yields null when nothing is stored under the name or the stored node is not a JSON
            // object.
            get => _file[task.Name] as JsonObject;
            set => _file[task.Name] = value;
        }

        public void Reload()
        {
            _file.Reload();
        }

        public void Save(bool force)
        {
            _file.Save(force);
        }

        public void Dispose()
        {
            _file.Dispose();
        }
    }
}
