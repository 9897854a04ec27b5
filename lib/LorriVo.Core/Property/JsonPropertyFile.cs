using System;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LorriVo.Core.Property
{
    /// <summary>
    /// A property file whose content is a tree of objects; a key with dots ("a.b.c") walks down the
    /// tree, and setting a key makes the objects on its way.
    /// </summary>
    public abstract class TreePropertyFile : PropertyFile
    {
        private JsonObject _root = new JsonObject();

        protected TreePropertyFile(string path) : base(path)
        {
        }

        protected JsonObject Root
        {
            get => _root;
            set => _root = value;
        }

        /// <summary>The node at <paramref name="key"/>, or null; setting null removes it.</summary>
        public JsonNode? this[string key]
        {
            get
            {
                lock (SyncLock)
                {
                    JsonNode? node = _root;
                    foreach (string part in key.Split('.'))
                    {
                        if (node is not JsonObject obj || !obj.TryGetPropertyValue(part, out node))
                            return null;
                    }
                    return node;
                }
            }
            set
            {
                lock (SyncLock)
                {
                    string[] parts = key.Split('.');
                    JsonObject parent = _root;
                    for (int i = 0; i < parts.Length - 1; i++)
                    {
                        if (parent[parts[i]] is JsonObject child)
                        {
                            parent = child;
                            continue;
                        }
                        if (value is null)
                            return;
                        child = new JsonObject();
                        parent[parts[i]] = child;
                        parent = child;
                    }
                    string last = parts[parts.Length - 1];
                    if (value is null)
                        parent.Remove(last);
                    else
                        parent[last] = value.Parent is null ? value : value.DeepClone();
                    MarkChanged();
                }
            }
        }
    }

    /// <summary>
    /// A JSON settings file (server_info.json and the like).
    /// </summary>
    public sealed class JsonPropertyFile : TreePropertyFile
    {
        private static readonly JsonSerializerOptions _writeOptions = new JsonSerializerOptions { WriteIndented = true };

        public JsonPropertyFile(string path) : base(path)
        {
        }

        protected override void Load(string? text)
        {
            JsonObject? root = null;
            if (!string.IsNullOrWhiteSpace(text))
            {
                try
                {
                    root = JsonNode.Parse(text!) as JsonObject;
                }
                catch (JsonException)
                {
                }
            }
            Root = root ?? new JsonObject();
        }

        protected override string Write() => Root.ToJsonString(_writeOptions);
    }
}
