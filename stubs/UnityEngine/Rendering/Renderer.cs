// Stand-in for Unity's engine (UnityEngine): renderers. Nothing is drawn; each keeps the materials, sorting,
// colours and shapes set on it, and reports the bounds of what it would draw.
using System;
using UnityEngine.Events;
using UnityEngine.Rendering;

namespace UnityEngine
{

    public class Renderer : Component
    {
        private bool enabledValue = true;
        private Material[] shared = new Material[0];
        [NonSerialized] private Material[] instances;
        [NonSerialized] private MaterialPropertyBlock block;

        internal override bool EnabledFlag => enabledValue;

        public bool enabled
        {
            get => enabledValue;
            set => enabledValue = value;
        }

        public int sortingOrder { get; set; }
        /// <summary>
        /// sortingLayerID and sortingLayerName are stored apart here, and setting one leaves the
        /// other as it was; in Unity both name the same layer and change together.
        /// </summary>
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public int lightmapIndex { get; set; } = -1;
        public Vector4 lightmapScaleOffset { get; set; } = new Vector4(1, 1, 0, 0);

        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set { sharedMaterials = new[] { value }; }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])shared.Clone();
            set { shared = value == null ? new Material[0] : (Material[])value.Clone(); instances = null; }
        }

        /// <summary>The renderer's own copies of its materials, made on first use as Unity does.</summary>
        public Material material
        {
            get { Material[] m = materials; return m.Length > 0 ? m[0] : null; }
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get
            {
                if (instances == null)
                {
                    instances = new Material[shared.Length];
                    for (int i = 0; i < shared.Length; i++)
                        instances[i] = shared[i] == null ? null : new Material(shared[i]) { name = shared[i].name + " (Instance)" };
                    shared = (Material[])instances.Clone();
                }
                return (Material[])instances.Clone();
            }
            set => sharedMaterials = value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { block = null; return; }
            block ??= new MaterialPropertyBlock();
            block.values.CopyFrom(properties.values);
        }

        public bool HasPropertyBlock() => block != null;

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            if (block == null) dest.Clear();
            else dest.values.CopyFrom(block.values);
        }

        /// <summary>The world box of what would be drawn: by default a point at the transform.</summary>
        public Bounds bounds => LocalBounds(out Bounds local) ? WorldBounds(local) : new Bounds(transform.position, Vector3.zero);

        internal virtual bool LocalBounds(out Bounds local) { local = default; return false; }

        private Bounds WorldBounds(Bounds local)
        {
            Vector3 c = local.center, e = local.extents;
            var b = new Bounds(transform.TransformPoint(c), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(transform.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return b;
        }
    }

    public class SpriteRenderer : Renderer
    {
        private Sprite spriteValue;
        private UnityAction<SpriteRenderer> spriteChanged;

        /// <summary>The sprite drawn; a change is reported to the callbacks registered for it.</summary>
        public Sprite sprite
        {
            get => spriteValue;
            set
            {
                if (ReferenceEquals(spriteValue, value)) return;
                spriteValue = value;
                spriteChanged?.Invoke(this);
            }
        }

        public void RegisterSpriteChangeCallback(UnityAction<SpriteRenderer> callback) => spriteChanged += callback;
        public void UnregisterSpriteChangeCallback(UnityAction<SpriteRenderer> callback) => spriteChanged -= callback;

        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public Vector2 size { get; set; } = Vector2.one;

        internal override bool LocalBounds(out Bounds local)
        {
            local = default;
            if (sprite == null) return false;
            local = sprite.bounds;
            return true;
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override bool LocalBounds(out Bounds local)
        {
            Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
            local = mesh != null ? mesh.bounds : default;
            return mesh != null;
        }
    }

    public sealed class SortingLayer
    {
        /// <summary>The project's sorting layers are not shipped with the code: only "Default" (value 0) stands.</summary>
        public static int GetLayerValueFromID(int id) => 0;
    }
}
