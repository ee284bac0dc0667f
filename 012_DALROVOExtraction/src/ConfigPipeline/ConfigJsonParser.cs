/*
 * Converts JSON bytes to a ConfigNode tree in two steps: JsonDocument parses and checks the
 * syntax, then Convert walks the elements recursively, building each node after its children.
 * Strings and numbers are copied out of the document into nodes, so the tree stays usable after
 * the document is disposed when Parse returns.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace TALVOLIX.ConfigPipeline.Runtime
{
    /// <summary>
    /// Reads UTF-8 JSON into a ConfigNode tree. Comments and trailing commas are rejected, and
    /// integers are told apart from other numbers by how they are written.
    /// </summary>
    public static class ConfigJsonParser
    {
        public static ConfigNode Parse(byte[] utf8Json)
        {
            if (utf8Json == null)
            {
                throw new ArgumentNullException(nameof(utf8Json));
            }

            using JsonDocument document = JsonDocument.Parse(utf8Json);
            return Convert(document.RootElement);
        }

        private static ConfigNode Convert(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    var properties = new List<ConfigProperty>();
                    foreach (JsonProperty property in element.EnumerateObject())
                    {
                        // JsonDocument accepts repeated keys, but ConfigObjectNode throws
                        // InvalidOperationException on a repeated name, so a duplicate key fails
                        // the whole parse.
                        properties.Add(new ConfigProperty(property.Name, Convert(property.Value)));
                    }

                    return new ConfigObjectNode(properties);
                case JsonValueKind.Array:
                    var items = new List<ConfigNode>();
                    foreach (JsonElement item in element.EnumerateArray())
                    {
                        items.Add(Convert(item));
                    }

                    return new ConfigArrayNode(items);
                case JsonValueKind.String:
                    return new ConfigStringNode(element.GetString());
                case JsonValueKind.Number:
                    string raw = element.GetRawText();
                    // The choice rests on the written form: "12" becomes integer 12, while "12.0"
                    // and "1e3" become number nodes. "9223372036854775808" has no marker, but
                    // TryGetInt64 fails, so it falls back to a double.
                    bool integral = raw.IndexOfAny(new[] { '.', 'e', 'E' }) < 0;
                    return integral && element.TryGetInt64(out long integer)
                        ? new ConfigIntegerNode(integer)
                        : new ConfigNumberNode(element.GetDouble());
                case JsonValueKind.True:
                    return new ConfigBooleanNode(true);
                case JsonValueKind.False:
                    return new ConfigBooleanNode(false);
                default:
                    // Only the JSON null literal reaches here from a parsed document; it maps to
                    // the shared instance.
                    return ConfigNullNode.Instance;
            }
        }
    }
}
