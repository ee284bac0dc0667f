// Stand-in for Easy Save 3 (ES3Types): how ES3 writes the types that plain reflection gets wrong —
// Unity's math structs by their component fields only, and dictionaries whose keys aren't text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ES3Types
{
    /// <summary>Unity's value types, written as their components (never derived values like normalized or eulerAngles).</summary>
    public sealed class ES3UnityStructConverter : JsonConverter
    {
        /// <summary>
        /// Only these twelve types are written by component in this stub; Easy Save has its own
        /// writers for more Unity types, such as Matrix4x4, which here go through the contract
        /// resolver instead.
        /// </summary>
        static readonly Dictionary<string, string[]> components = new Dictionary<string, string[]>
        {
            ["UnityEngine.Vector2"] = new[] { "x", "y" },
            ["UnityEngine.Vector3"] = new[] { "x", "y", "z" },
            ["UnityEngine.Vector4"] = new[] { "x", "y", "z", "w" },
            ["UnityEngine.Vector2Int"] = new[] { "x", "y" },
            ["UnityEngine.Vector3Int"] = new[] { "x", "y", "z" },
            ["UnityEngine.Quaternion"] = new[] { "x", "y", "z", "w" },
            ["UnityEngine.Color"] = new[] { "r", "g", "b", "a" },
            ["UnityEngine.Color32"] = new[] { "r", "g", "b", "a" },
            ["UnityEngine.Rect"] = new[] { "x", "y", "width", "height" },
            ["UnityEngine.RectInt"] = new[] { "x", "y", "width", "height" },
            ["UnityEngine.Bounds"] = new[] { "center", "size" },
            ["UnityEngine.BoundsInt"] = new[] { "position", "size" },
        };

        public override bool CanConvert(Type objectType)
            => components.ContainsKey((Nullable.GetUnderlyingType(objectType) ?? objectType).FullName ?? "");

        static MemberInfo Member(Type t, string name)
            => (MemberInfo)t.GetField(name, BindingFlags.Instance | BindingFlags.Public) ?? t.GetProperty(name, BindingFlags.Instance | BindingFlags.Public);

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var t = value.GetType();
            writer.WriteStartObject();
            foreach (var name in components[t.FullName])
            {
                var m = Member(t, name);
                writer.WritePropertyName(name);
                serializer.Serialize(writer, m is FieldInfo f ? f.GetValue(value) : ((PropertyInfo)m).GetValue(value));
            }
            writer.WriteEndObject();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            var t = Nullable.GetUnderlyingType(objectType) ?? objectType;
            var boxed = Activator.CreateInstance(t);
            var obj = JObject.Load(reader);
            foreach (var name in components[t.FullName])
            {
                if (!obj.TryGetValue(name, out var token)) continue;
                var m = Member(t, name);
                if (m is FieldInfo f) f.SetValue(boxed, token.ToObject(f.FieldType, serializer));
                else if (m is PropertyInfo p) p.SetValue(boxed, token.ToObject(p.PropertyType, serializer));
            }
            return boxed;
        }
    }

    /// <summary>Dictionaries keyed by anything but text, numbers or enums, as a list of {"key","value"} pairs.</summary>
    public sealed class ES3DictionaryConverter : JsonConverter
    {
        static Type[] KeyValue(Type t)
        {
            var d = t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IDictionary<,>) ? t
                : t.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IDictionary<,>));
            return d?.GetGenericArguments();
        }

        public override bool CanConvert(Type objectType)
        {
            var kv = KeyValue(objectType);
            if (kv == null) return false;
            var k = Nullable.GetUnderlyingType(kv[0]) ?? kv[0];
            return !(k == typeof(string) || k.IsPrimitive || k.IsEnum || k == typeof(decimal) || k == typeof(Guid));
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var kv = KeyValue(value.GetType());
            writer.WriteStartArray();
            foreach (DictionaryEntry e in (IDictionary)value)
            {
                writer.WriteStartObject();
                writer.WritePropertyName("key");
                serializer.Serialize(writer, e.Key, kv[0]);
                writer.WritePropertyName("value");
                serializer.Serialize(writer, e.Value, kv[1]);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            var kv = KeyValue(objectType);
            var type = objectType.IsInterface ? typeof(Dictionary<,>).MakeGenericType(kv) : objectType;
            var dict = (IDictionary)Activator.CreateInstance(type);
            foreach (var pair in JArray.Load(reader).Children<JObject>())
                dict[pair["key"].ToObject(kv[0], serializer)] = pair["value"]?.ToObject(kv[1], serializer);
            return dict;
        }
    }
}
