/*
 * Converts YAML text to the JsonObject tree of the base class so that dotted keys work as for
 * JSON, and converts that tree back to YAML on Write. Only the first document is read; a parse
 * error, an empty text or a root that is not a mapping gives an empty object. Plain scalars are
 * typed while quoted ones stay text, and Write quotes any text that would otherwise read back as
 * another type, so values keep their type across a save. The written text is built from the tree
 * alone, so the original layout is not kept.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.Json.Nodes;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;

namespace LorriVo.Core.Property
{
    /// <summary>
    /// A YAML settings file (spigot.yml and the like), read into the same tree as a JSON file.
    /// </summary>
    public sealed class YamlPropertyFile : TreePropertyFile
    {
        public YamlPropertyFile(string path) : base(path)
        {
        }

        protected override void Load(string? text)
        {
            JsonObject root = new JsonObject();
            if (!string.IsNullOrWhiteSpace(text))
            {
                try
                {
                    var stream = new YamlStream();
                    stream.Load(new StringReader(text!));
                    if (stream.Documents.Count > 0 && ToJson(stream.Documents[0].RootNode) is JsonObject obj)
                        root = obj;
                }
                catch (YamlException)
                {
                }
            }
            Root = root;
        }

        private static JsonNode? ToJson(YamlNode node)
        {
            switch (node)
            {
                case YamlMappingNode mapping:
                    var obj = new JsonObject();
                    foreach (var pair in mapping.Children)
                        obj[((YamlScalarNode)pair.Key).Value ?? string.Empty] = ToJson(pair.Value);
                    return obj;
                case YamlSequenceNode sequence:
                    var array = new JsonArray();
                    foreach (YamlNode item in sequence.Children)
                        array.Add(ToJson(item));
                    return array;
                case YamlScalarNode scalar:
                    string? value = scalar.Value;
                    // Quoted or block scalars stay text, e.g. "8080" in quotes stays the string
                    // "8080".
                    if (scalar.Style != ScalarStyle.Plain || value is null)
                        return value is null ? null : JsonValue.Create(value);
                    if (value == "~" || value == "null" || value.Length == 0)
                        return null;
                    // The checks run in order bool, long, double: "True" gives a bool, "25565" a
                    // long, "1.5" or "1e3" a double, and "yes" stays text.
                    if (bool.TryParse(value, out bool b))
                        return JsonValue.Create(b);
                    if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long l))
                        return JsonValue.Create(l);
                    if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                        return JsonValue.Create(d);
                    return JsonValue.Create(value);
                default:
                    return null;
            }
        }

        private static YamlNode ToYaml(JsonNode? node)
        {
            switch (node)
            {
                case JsonObject obj:
                    var mapping = new YamlMappingNode();
                    foreach (var pair in obj)
                        mapping.Add(new YamlScalarNode(pair.Key), ToYaml(pair.Value));
                    return mapping;
                case JsonArray array:
                    var sequence = new YamlSequenceNode();
                    foreach (JsonNode? item in array)
                        sequence.Add(ToYaml(item));
                    return sequence;
                case null:
                    // Written as plain null, which ToJson reads back as null.
                    return new YamlScalarNode("null");
                default:
                    JsonValue value = (JsonValue)node;
                    if (value.TryGetValue(out string? text))
                    {
                        var scalar = new YamlScalarNode(text);
                        // Text that would read back as another type is quoted.
                        if (text!.Length == 0 || !(ToJson(new YamlScalarNode(text)) is JsonValue back && back.TryGetValue(out string? _)))
                            scalar.Style = ScalarStyle.DoubleQuoted;
                        return scalar;
                    }
                    if (value.TryGetValue(out bool b))
                        return new YamlScalarNode(b ? "true" : "false");
                    // Numbers are written in their JSON form, e.g. 42 as 42, which ToJson reads
                    // back as a long.
                    return new YamlScalarNode(value.ToJsonString());
            }
        }

        protected override string Write()
        {
            var writer = new StringWriter(CultureInfo.InvariantCulture);
            new YamlStream(new YamlDocument(ToYaml(Root))).Save(writer, false);
            string text = writer.ToString();
            // The stream ends its document with "...", which the servers do not write.
            if (text.EndsWith("...\n", StringComparison.Ordinal) || text.EndsWith("...\r\n", StringComparison.Ordinal))
                text = text.Substring(0, text.LastIndexOf("...", StringComparison.Ordinal));
            return text;
        }
    }
}
