// Stand-in for Easy Save 3 (ES3Internal): reading and writing save files. A save file is a JSON
// document of keys, each {"__type": type name, "value": the value}.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ES3Internal
{
    public static class ES3Files
    {
        static readonly object gate = new object();

        public static bool Exists(ES3Settings s)
        {
            lock (gate) return File.Exists(s.FullPath);
        }

        public static string ReadText(ES3Settings s)
        {
            lock (gate) return File.Exists(s.FullPath) ? File.ReadAllText(s.FullPath, Encoding.UTF8) : null;
        }

        /// <summary>The file's keys, or null when there is no file. A copy: changes are stored with Write.</summary>
        public static JObject Read(ES3Settings s)
        {
            lock (gate)
            {
                var text = ReadText(s);
                if (text == null) return null;
                if (text.Trim().Length == 0) return new JObject();
                using var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Double };
                return JObject.Load(reader);
            }
        }

        public static void Write(ES3Settings s, JObject doc)
        {
            WriteText(s, ToText(doc));
        }

        /// <summary>Replaces the file's contents; written to a temporary file first so a failed write leaves the old file.</summary>
        public static void WriteText(ES3Settings s, string text)
        {
            lock (gate)
            {
                var dir = Path.GetDirectoryName(s.FullPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var temp = s.FullPath + ".tmp";
                File.WriteAllText(temp, text, new UTF8Encoding(false));
                File.Move(temp, s.FullPath, true);
            }
        }

        public static string ToText(JObject doc) => doc.ToString(Formatting.Indented);

        public static JObject Entry(Type type, object value)
        {
            var t = value?.GetType() ?? type;
            return new JObject
            {
                ["__type"] = ES3Serializer.TypeName(t),
                ["value"] = value == null ? JValue.CreateNull() : JToken.FromObject(value, ES3Serializer.Json),
            };
        }

        /// <summary>Reads a key's value as T; with type checking on, the stored type must exist and be a T.</summary>
        public static T Value<T>(JObject doc, string key, ES3Settings s)
        {
            if (!(doc[key] is JObject entry)) throw new KeyNotFoundException("Key \"" + key + "\" was not found in file \"" + s.FullPath + "\".");
            var name = (string)entry["__type"];
            var stored = ES3Serializer.ResolveType(name);
            Type target = typeof(T);
            if (stored == null && s.typeChecking) throw new TypeLoadException("Type \"" + name + "\" of key \"" + key + "\" could not be found.");
            if (stored != null && typeof(T).IsAssignableFrom(stored)) target = stored;
            else if (stored != null && s.typeChecking)
                throw new InvalidOperationException("Trying to load data of type " + typeof(T) + ", but the data of key \"" + key + "\" is of type " + stored + ".");
            var token = entry["value"];
            if (token == null || token.Type == JTokenType.Null) return default;
            return (T)token.ToObject(target, ES3Serializer.Json);
        }
    }
}
