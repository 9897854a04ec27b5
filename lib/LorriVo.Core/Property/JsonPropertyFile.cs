using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using LorriVo.Common.Helpers;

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
                    return JsonTreeHelper.GetNode(_root, key);
            }
            set
            {
                lock (SyncLock)
                {
                    if (JsonTreeHelper.SetNode(_root, key, value))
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

        protected override string Write() => JsonTreeHelper.ToIndentedJsonString(Root);
    }
}
