/*
 * Holds two per-server settings backed by the server's info JSON file: whether the server runs on
 * system startup and the names of its active scheduled tasks. The constructor reads both from the
 * file's metaTags keys, defaulting to false and an empty array. Each setter skips unchanged
 * values, updates the field, then writes the file key when the server has an info file. Only the
 * startup flag saves the file right away.
 */
using System;
using System.Text.Json.Nodes;
using LorriVo.Core;
using LorriVo.Core.Property;
using LorriVo.PrivateComLib.Extensions;

namespace LorriVo.Windows.Servers
{
    internal sealed class ServerMetaTag
    {
        private readonly Server server;
        private bool isRunningOnSystemStartup;
        private string[] activeScheduledTasks;

        public event EventHandler ActiveScheduledTasksChanged;

        public bool IsRunningOnSystemStartup
        {
            get => isRunningOnSystemStartup;
            set
            {
                if (isRunningOnSystemStartup == value)
                    return;
                isRunningOnSystemStartup = value;
                JsonPropertyFile file = server.ServerInfoJson;
                if (file == null)
                    return;
                // Save errors are swallowed, so the in-memory value stays changed even if writing
                // fails.
                file["metaTags.isRunningOnSystemStartup"] = (JsonNode)value;
                try
                {
                    file.Save(false);
                }
                catch (Exception)
                {
                }
            }
        }

        public string[] ActiveScheduledTasks
        {
            get => activeScheduledTasks ?? Array.Empty<string>();
            set
            {
                if (value == null)
                    value = Array.Empty<string>();
                // This compares array references, so assigning a new array holding the same names
                // still raises the event and rewrites the key.
                if (activeScheduledTasks == value)
                    return;
                activeScheduledTasks = value;
                ActiveScheduledTasksChanged?.Invoke(this, EventArgs.Empty);
                JsonPropertyFile file = server.ServerInfoJson;
                if (file == null)
                    return;
                JsonArray array = new JsonArray();
                for (int i = 0, count = value.Length; i < count; i++)
                    array.Add(value[i]);
                // Only the in-memory file is updated here; this setter does not call Save.
                file["metaTags.activeScheduledTasks"] = array;
            }
        }

        public ServerMetaTag(Server server)
        {
            this.server = server;
            if (server.ServerInfoJson?["metaTags.isRunningOnSystemStartup"] is JsonValue startupValue)
                isRunningOnSystemStartup = startupValue.ToBoolean().GetValueOrDefault();
            if (server.ServerInfoJson?["metaTags.activeScheduledTasks"] is JsonArray tasksArray)
            {
                int count = tasksArray.Count;
                if (count <= 0)
                {
                    activeScheduledTasks = Array.Empty<string>();
                    return;
                }
                string[] tasks = new string[count];
                for (int i = 0; i < count; i++)
                    tasks[i] = tasksArray[i].GetValue<string>();
                activeScheduledTasks = tasks;
                return;
            }
            activeScheduledTasks = Array.Empty<string>();
        }
    }
}
