/*
 * Serializes a config tree by recursive descent: WriteUtf8 owns the stream and the writer, and
 * Write picks a writer call from the node's runtime type, recursing into object properties and
 * array items. Integer and non-integer nodes use separate writer overloads, so a long stays exact
 * even past the range a double can hold exactly.
 */
using System;
using System.IO;
using System.Text.Json;

namespace TALVOLIX.ConfigPipeline.Runtime
{
    /// <summary>
    /// Writes a ConfigNode tree as compact UTF-8 JSON: no whitespace, properties in their stored
    /// order, numbers in invariant round-trip form. The same tree always gives the same bytes.
    /// </summary>
    public static class CanonicalJsonWriter
    {
        public static byte[] WriteUtf8(ConfigNode node)
        {
            using var stream = new MemoryStream();
            // The writer is disposed in this inner block before ToArray, which flushes its
            // buffered bytes into the stream; reading the stream before that could return an
            // incomplete document.
            using (var writer = new Utf8JsonWriter(stream))
            {
                Write(writer, node);
            }

            return stream.ToArray();
        }

        private static void Write(Utf8JsonWriter writer, ConfigNode node)
        {
            switch (node)
            {
                case ConfigObjectNode obj:
                    writer.WriteStartObject();
                    foreach (ConfigProperty property in obj.Properties)
                    {
                        // Names go out as stored, and ConfigObjectNode refuses duplicate names, so
                        // the output never repeats a key within one object.
                        writer.WritePropertyName(property.Name);
                        Write(writer, property.Value);
                    }

                    writer.WriteEndObject();
                    break;
                case ConfigArrayNode array:
                    writer.WriteStartArray();
                    foreach (ConfigNode item in array.Items)
                    {
                        Write(writer, item);
                    }

                    writer.WriteEndArray();
                    break;
                case ConfigStringNode text:
                    writer.WriteStringValue(text.Value);
                    break;
                case ConfigIntegerNode integer:
                    writer.WriteNumberValue(integer.Value);
                    break;
                case ConfigNumberNode number:
                    // NaN and infinities are rejected here with an InvalidOperationException that
                    // says why, before the writer is given the value.
                    if (double.IsNaN(number.Value) || double.IsInfinity(number.Value))
                    {
                        throw new InvalidOperationException("JSON cannot hold a non-finite number.");
                    }

                    writer.WriteNumberValue(number.Value);
                    break;
                case ConfigBooleanNode flag:
                    writer.WriteBooleanValue(flag.Value);
                    break;
                // Covers ConfigNullNode and also a null node reference, since a switch on null
                // falls through to default, so both come out as JSON null.
                default:
                    writer.WriteNullValue();
                    break;
            }
        }
    }
}
