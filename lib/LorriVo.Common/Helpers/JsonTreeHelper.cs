using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;

namespace LorriVo.Common.Helpers
{
    /// <summary>Reads and writes JSON trees by dotted keys ("userProfile.UILanguage"), and writes them as text.</summary>
    public static class JsonTreeHelper
    {
        private static readonly JsonSerializerOptions _writeOptions = new JsonSerializerOptions { WriteIndented = true, TypeInfoResolver = new DefaultJsonTypeInfoResolver() };

        /// <summary>The tree as indented JSON text, with the CLR values put in it written as they are.</summary>
        public static string ToIndentedJsonString(JsonNode root) => root.ToJsonString(_writeOptions);

        /// <summary>The node at <paramref name="key"/>, or null.</summary>
        public static JsonNode? GetNode(JsonObject root, string key)
        {
            JsonNode? node = root;
            foreach (string part in key.Split('.'))
            {
                if (node is not JsonObject obj || !obj.TryGetPropertyValue(part, out node))
                    return null;
            }
            return node;
        }

        /// <summary>Sets the node at <paramref name="key"/>, making the objects on its way; null
        /// removes it. False when there was nothing to remove on the way.</summary>
        public static bool SetNode(JsonObject root, string key, JsonNode? value)
        {
            string[] parts = key.Split('.');
            JsonObject parent = root;
            for (int i = 0; i < parts.Length - 1; i++)
            {
                if (parent[parts[i]] is not JsonObject child)
                {
                    if (value is null)
                        return false;
                    child = new JsonObject();
                    parent[parts[i]] = child;
                }
                parent = child;
            }
            string last = parts[parts.Length - 1];
            if (value is null)
                parent.Remove(last);
            else
                parent[last] = value.Parent is null ? value : value.DeepClone();
            return true;
        }
    }
}
