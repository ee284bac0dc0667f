// Stand-in for Unity's engine (UnityEngine): shaders and shader properties. Nothing is drawn; a shader that
// is found runs and has the passes asked for by name, property names get stable ids, and the values set on
// materials, blocks and globals are kept and read back.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Not a Unity type: the values of shader properties kept by id.</summary>
    [Serializable]
    internal sealed class ShaderValues
    {
        private readonly ValueMap<int, object> values = new ValueMap<int, object>();

        public void Set(int id, object value) => values.Set(id, value);
        public bool Has(int id) => values.TryGet(id, out _);
        public bool HasAny => values.Count > 0;
        public void Clear() => values.Clear();
        public void CopyFrom(ShaderValues other) => values.CopyFrom(other.values);

        public T Get<T>(int id) => values.TryGet(id, out var v) && v is T t ? t : default;

        public float GetFloat(int id) => values.TryGet(id, out var v) ? v switch { float f => f, int i => i, _ => 0f } : 0f;
        public Vector4 GetVector(int id) => values.TryGet(id, out var v) ? v switch { Vector4 x => x, Color c => new Vector4(c.r, c.g, c.b, c.a), _ => Vector4.zero } : Vector4.zero;
        public Color GetColor(int id) => values.TryGet(id, out var v) ? v switch { Color c => c, Vector4 x => new Color(x.x, x.y, x.z, x.w), _ => default } : default;
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();
        private static readonly ShaderValues globals = new ShaderValues();

        /// <summary>The same id for the same name, for the whole run.</summary>
        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
                return id;
            }
        }

        /// <summary>The shader of that name; one object a name, so that materials can compare shaders.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Any non-empty name gets a shader, made on first ask and kept. Unity's Find instead
            // gives null for a name with no shader in the build, so here a null return comes only
            // from a null or empty name.
            if (!byName.TryGetValue(name, out var shader) || shader == null) byName[name] = shader = new Shader { name = name };
            return shader;
        }

        /// <summary>Whether the shader runs on the graphics device: a shader that is found does (nothing is drawn).</summary>
        public bool isSupported => true;

        /// <summary>The passes that the game asked for by name, in the order first asked.</summary>
        internal readonly List<string> passes = new List<string>();

        public static void SetGlobalFloat(string name, float value) => globals.Set(PropertyToID(name), value);
        public static void SetGlobalFloat(int nameID, float value) => globals.Set(nameID, value);
        public static float GetGlobalFloat(string name) => globals.GetFloat(PropertyToID(name));
        public static float GetGlobalFloat(int nameID) => globals.GetFloat(nameID);
        public static void SetGlobalVector(string name, Vector4 value) => globals.Set(PropertyToID(name), value);
        public static void SetGlobalVector(int nameID, Vector4 value) => globals.Set(nameID, value);
        public static void SetGlobalColor(string name, Color value) => globals.Set(PropertyToID(name), value);
        public static void SetGlobalColor(int nameID, Color value) => globals.Set(nameID, value);
    }

    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4, AnyEmissive = 3 }

    public class Material : Object
    {
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        private readonly ShaderValues values = new ShaderValues();

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        public bool doubleSidedGI { get; set; }
        public Color color { get => GetColor(ColorId); set => SetColor(ColorId, value); }
        public Texture mainTexture { get => GetTexture(MainTexId); set => SetTexture(MainTexId, value); }

        public Vector2 mainTextureOffset { get; set; }

        public void CopyPropertiesFromMaterial(Material source)
        {
            values.CopyFrom(source.values);
            mainTextureOffset = source.mainTextureOffset;
        }

        /// <summary>The stand-in's shaders declare nothing, so a material has the properties set on it.</summary>
        public bool HasProperty(int nameID) => values.Has(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        /// <summary>
        /// This is true once any value of any type is set under the id, so a colour counts too, and
        /// false before that. Unity's HasFloat instead asks whether the material's shader declares
        /// a float property of that name.
        /// </summary>
        public bool HasFloat(int nameID) => values.Has(nameID);
        public bool HasFloat(string name) => HasFloat(Shader.PropertyToID(name));

        public void SetFloat(int nameID, float value) => values.Set(nameID, value);
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => values.GetFloat(nameID);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public int GetInt(int nameID) => (int)values.GetFloat(nameID);
        public int GetInt(string name) => GetInt(Shader.PropertyToID(name));
        public void SetInteger(int nameID, int value) => values.Set(nameID, value);
        public void SetInteger(string name, int value) => SetInteger(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => values.Set(nameID, value);
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => values.GetColor(nameID);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public void SetVector(int nameID, Vector4 value) => values.Set(nameID, value);
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public Vector4 GetVector(int nameID) => values.GetVector(nameID);
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public void SetTexture(int nameID, Texture value) => values.Set(nameID, value);
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public Texture GetTexture(int nameID) => values.Get<Texture>(nameID);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public void SetVectorArray(int nameID, Vector4[] values) => this.values.Set(nameID, (Vector4[])values.Clone());
        public void SetVectorArray(string name, Vector4[] values) => SetVectorArray(Shader.PropertyToID(name), values);
        public void SetVectorArray(int nameID, List<Vector4> values) => this.values.Set(nameID, values.ToArray());

        /// <summary>The shader has the passes asked for by name: the same index for the same name.</summary>
        public int FindPass(string passName)
        {
            if (shader == null) return -1;
            // An unknown name is added to the shader's list, so for a non-null shader this never
            // gives -1. Unity gives -1 for a pass the shader lacks. Materials sharing one shader
            // object see the same indices for the same names.
            if (!shader.passes.Contains(passName)) shader.passes.Add(passName);
            return shader.passes.IndexOf(passName);
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly ShaderValues values = new ShaderValues();

        public bool isEmpty => !values.HasAny;
        public void Clear() => values.Clear();
        public bool HasProperty(int nameID) => values.Has(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public void SetFloat(int nameID, float value) => values.Set(nameID, value);
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => values.GetFloat(nameID);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void SetColor(int nameID, Color value) => values.Set(nameID, value);
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => values.GetColor(nameID);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public void SetVector(int nameID, Vector4 value) => values.Set(nameID, value);
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public Vector4 GetVector(int nameID) => values.GetVector(nameID);
        public void SetTexture(int nameID, Texture value) => values.Set(nameID, value);
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
    }
}
