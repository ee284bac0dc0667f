// Stand-in for Easy Save 3 (ES3Internal): the JSON serializer behind ES3. Values are written with
// Newtonsoft.Json under ES3's member rules, and each saved key names its type in "__type".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using ES3Types;

namespace ES3Internal
{
    public static class ES3Serializer
    {
        /// <summary>
        /// Easy Save serializes with its own ES3Type writers and readers, not Newtonsoft.Json; this
        /// stub builds the JSON with a Newtonsoft serializer whose resolver, binder and converters
        /// imitate that output.
        /// </summary>
        public static readonly JsonSerializer Json = JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = new ES3ContractResolver(),
            SerializationBinder = new ES3TypeBinder(),
            TypeNameHandling = TypeNameHandling.Auto,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
            Formatting = Formatting.Indented,
            Converters = { new ES3UnityStructConverter(), new ES3DictionaryConverter() },
        });

        static readonly Dictionary<string, Type> resolved = new Dictionary<string, Type>();

        /// <summary>"Namespace.Type,Assembly", generic arguments as "[[Arg,Assembly],[…]]".</summary>
        public static string TypeName(Type t)
        {
            if (t.IsArray) return TypeName(t.GetElementType()).Split(',')[0] + "[" + new string(',', t.GetArrayRank() - 1) + "]," + Asm(t.GetElementType());
            if (!t.IsGenericType || t.IsGenericTypeDefinition) return t.FullName + "," + Asm(t);
            var args = string.Join(",", t.GetGenericArguments().Select(a => "[" + TypeName(a) + "]"));
            return t.GetGenericTypeDefinition().FullName + "[" + args + "]," + Asm(t);
        }

        static string Asm(Type t) => t.Assembly.GetName().Name;

        /// <summary>The type that a type name names, or null when no loaded assembly defines it.</summary>
        public static Type ResolveType(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (resolved)
            {
                if (resolved.TryGetValue(name, out var known)) return known;
                Type t = null;
                try
                {
                    t = Type.GetType(name, an => AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == an.Name) ?? Load(an), null, false);
                }
                catch (Exception) { }
                if (t == null && !name.Contains('['))
                {
                    var full = name.Split(',')[0].Trim();
                    t = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(full, false)).FirstOrDefault(x => x != null);
                }
                return resolved[name] = t;
            }
        }

        static Assembly Load(AssemblyName an)
        {
            try { return Assembly.Load(an); } catch (Exception) { return null; }
        }
    }

    /// <summary>Writes "$type" of values whose type differs from the declared one with ES3's short names.</summary>
    public sealed class ES3TypeBinder : ISerializationBinder
    {
        public Type BindToType(string assemblyName, string typeName)
        {
            var name = assemblyName == null ? typeName : typeName + "," + assemblyName;
            return ES3Serializer.ResolveType(name) ?? throw new TypeLoadException("Type \"" + name + "\" could not be found.");
        }

        /// <summary>
        /// Nested values whose type differs from the declared one get Newtonsoft's "$type" property
        /// here, while Easy Save marks them with its own "__type" field inside the value.
        /// </summary>
        public void BindToName(Type serializedType, out string assemblyName, out string typeName)
        {
            var name = ES3Serializer.TypeName(serializedType);
            var comma = name.LastIndexOf(',');
            typeName = name.Substring(0, comma);
            assemblyName = name.Substring(comma + 1);
        }
    }

    /// <summary>
    /// ES3's member rules: public fields, non-public fields marked [SerializeField] or [ES3Serializable],
    /// and public auto-properties with a public setter; never readonly, [NonSerialized] or [ES3NonSerializable] ones.
    /// </summary>
    public sealed class ES3ContractResolver : DefaultContractResolver
    {
        protected override List<MemberInfo> GetSerializableMembers(Type objectType)
        {
            var members = new List<MemberInfo>();
            var names = new HashSet<string>();
            var chain = new List<Type>();
            for (var t = objectType; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            foreach (var t in chain)
            {
                foreach (var f in t.GetFields(flags))
                    if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && !Marked(f, "ES3NonSerializable")
                        && (f.IsPublic || Marked(f, "SerializeField") || Marked(f, "ES3Serializable")) && names.Add(f.Name))
                        members.Add(f);
                foreach (var p in t.GetProperties(flags))
                    if (p.GetMethod?.IsPublic == true && p.SetMethod?.IsPublic == true && !Marked(p, "ES3NonSerializable")
                        && t.GetField("<" + p.Name + ">k__BackingField", flags) != null && names.Add(p.Name))
                    {
                        // A [field: SerializeField] auto-property is written once, under its own name.
                        members.RemoveAll(m => m.Name == "<" + p.Name + ">k__BackingField");
                        members.Add(p);
                    }
            }
            return members;
        }

        static bool Marked(MemberInfo m, string attribute)
            => m.GetCustomAttributes(true).Any(a => a.GetType().Name == attribute || a.GetType().Name == attribute + "Attribute");

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var property = base.CreateProperty(member, memberSerialization);
            property.Readable = true;
            property.Writable = true;
            property.Ignored = false;
            return property;
        }

        protected override JsonObjectContract CreateObjectContract(Type objectType)
        {
            var contract = base.CreateObjectContract(objectType);
            if (contract.DefaultCreator == null && !objectType.IsAbstract && !objectType.IsInterface && contract.CreatorParameters.Count == 0)
                contract.DefaultCreator = () => RuntimeHelpers.GetUninitializedObject(objectType);
            return contract;
        }
    }
}
