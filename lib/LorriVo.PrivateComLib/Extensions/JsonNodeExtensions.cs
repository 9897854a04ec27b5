using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LorriVo.PrivateComLib.Extensions
{
    public static class JsonNodeExtensions
    {
        /// <summary>The node as a truth value: a JSON boolean, or the text "true"/"false"; null
        /// for anything else.</summary>
        public static bool? ToBoolean(this JsonNode? node)
        {
            if (node is not JsonValue value)
                return null;
            if (value.TryGetValue(out bool b))
                return b;
            if (value.TryGetValue(out string? text) && bool.TryParse(text, out b))
                return b;
            if (value.TryGetValue(out JsonElement element) && (element.ValueKind == JsonValueKind.True || element.ValueKind == JsonValueKind.False))
                return element.GetBoolean();
            return null;
        }

        /// <summary>The node as a whole number: a JSON number, or text of one; null otherwise.</summary>
        public static int? ToInteger(this JsonNode? node)
        {
            if (node is not JsonValue value)
                return null;
            if (value.TryGetValue(out int i))
                return i;
            if (value.TryGetValue(out string? text) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
                return i;
            if (value.TryGetValue(out JsonElement element) && element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out i))
                return i;
            return null;
        }
    }
}
