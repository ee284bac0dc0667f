// Stand-in for Unity's engine (UnityEngine): the Animator. Nothing is posed; the parameters set on it are
// kept and read back, and the state that Play / CrossFade name is kept per layer, its time advanced each
// frame by the animator's speed (its length that of the controller's clip of that name, else Unity's 1 s of
// an empty state), so that normalizedTime and transitions progress as the game expects.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public enum AnimatorUpdateMode { Normal = 0, AnimatePhysics = 1, UnscaledTime = 2 }
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }

    public struct AnimatorStateInfo
    {
        internal int m_FullPath, m_ShortName;
        internal float m_NormalizedTime, m_Length, m_Speed;
        internal bool m_Loop;

        public int fullPathHash => m_FullPath;
        public int shortNameHash => m_ShortName;
        public float normalizedTime => m_NormalizedTime;
        public float length => m_Length;
        public float speed => m_Speed;
        public bool loop => m_Loop;
        public bool IsName(string name) { int h = Animator.StringToHash(name); return h == m_FullPath || h == m_ShortName; }
    }

    public class Animator : Behaviour
    {
        private const string BaseLayer = "Base Layer.";
        private static readonly List<Animator> animators = new List<Animator>();
        private static readonly uint[] crcTable = CrcTable();
        // Run-time state, which Instantiate does not copy (as Unity's).
        [NonSerialized] private readonly Dictionary<int, object> parameters = new Dictionary<int, object>();
        [NonSerialized] private readonly Dictionary<int, Layer> layers = new Dictionary<int, Layer>();

        private sealed class State
        {
            public string Name;
            public int FullPath, ShortName;
            public float Time, Length = 1f;
            public bool Loop;
        }

        private sealed class Layer
        {
            public State Current = new State(), Next;
            public float FadeTime, FadeDuration;
        }

        static Animator()
        {
            EngineLoop.AfterUpdate += () =>
            {
                animators.RemoveAll(a => a == null);
                foreach (var a in animators.ToArray())
                    if (a != null && a.isActiveAndEnabled) a.Advance(a.updateMode == AnimatorUpdateMode.UnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime);
            };
        }

        public Animator() { animators.Add(this); }

        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in Encoding.UTF8.GetBytes(name ?? "")) crc = crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return (int)~crc;
        }

        private static uint[] CrcTable()
        {
            var table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                table[i] = c;
            }
            return table;
        }

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;
        public AnimatorUpdateMode updateMode { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }

        // ---- parameters ----
        public void SetBool(string name, bool value) => parameters[StringToHash(name)] = value;
        public void SetBool(int id, bool value) => parameters[id] = value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => parameters.TryGetValue(id, out var v) && v is bool b && b;
        public void SetFloat(string name, float value) => parameters[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => parameters[id] = value;
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => parameters.TryGetValue(id, out var v) && v is float f ? f : 0f;
        public void SetInteger(string name, int value) => parameters[StringToHash(name)] = value;
        public void SetInteger(int id, int value) => parameters[id] = value;
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => parameters.TryGetValue(id, out var v) && v is int i ? i : 0;
        public void SetTrigger(string name) => parameters[StringToHash(name)] = true;
        public void SetTrigger(int id) => parameters[id] = true;
        public void ResetTrigger(string name) => parameters[StringToHash(name)] = false;
        public void ResetTrigger(int id) => parameters[id] = false;

        // ---- states ----
        private Layer LayerAt(int layer)
        {
            if (layer < 0) layer = 0;
            if (!layers.TryGetValue(layer, out var l)) layers[layer] = l = new Layer();
            return l;
        }

        private State MakeState(string name, int hash)
        {
            var s = new State { Name = name };
            if (name != null)
            {
                bool full = name.Contains('.');
                s.FullPath = StringToHash(full ? name : BaseLayer + name);
                s.ShortName = StringToHash(full ? name.Substring(name.LastIndexOf('.') + 1) : name);
                AnimationClip clip = runtimeAnimatorController?.ClipNamed(full ? name.Substring(name.LastIndexOf('.') + 1) : name);
                if (clip != null) { s.Length = clip.length; s.Loop = clip.isLooping; }
            }
            else s.FullPath = s.ShortName = hash;
            return s;
        }

        private void Start(State s, int layer, float normalizedTime, float fade)
        {
            Layer l = LayerAt(layer);
            if (!float.IsInfinity(normalizedTime)) s.Time = normalizedTime * s.Length;
            if (fade > 0f) { l.Next = s; l.FadeTime = 0f; l.FadeDuration = fade; }
            else { l.Current = s; l.Next = null; }
        }

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => Start(MakeState(stateName, 0), layer, normalizedTime, 0f);
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) => Start(MakeState(null, stateNameHash), layer, normalizedTime, 0f);

        /// <summary>Fades into the state over a duration given as a fraction of the current state's length.</summary>
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity) =>
            Start(MakeState(stateName, 0), layer, normalizedTimeOffset, normalizedTransitionDuration * LayerAt(layer).Current.Length);
        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity) =>
            Start(MakeState(null, stateHashName), layer, normalizedTimeOffset, normalizedTransitionDuration * LayerAt(layer).Current.Length);

        public bool IsInTransition(int layerIndex) => LayerAt(layerIndex).Next != null;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => Info(LayerAt(layerIndex).Current);
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) { State n = LayerAt(layerIndex).Next; return n == null ? default : Info(n); }

        private AnimatorStateInfo Info(State s) => new AnimatorStateInfo
        {
            m_FullPath = s.FullPath, m_ShortName = s.ShortName, m_Length = s.Length, m_Speed = speed, m_Loop = s.Loop,
            m_NormalizedTime = s.Length > 0f ? s.Time / s.Length : 0f
        };

        /// <summary>Advances the animator's states by deltaTime seconds (scaled by its speed).</summary>
        public void Update(float deltaTime) => Advance(deltaTime);

        private void Advance(float dt)
        {
            dt *= speed;
            foreach (Layer l in layers.Values)
            {
                l.Current.Time += dt;
                if (l.Next == null) continue;
                l.Next.Time += dt;
                l.FadeTime += dt;
                if (l.FadeTime >= l.FadeDuration) { l.Current = l.Next; l.Next = null; }
            }
        }
    }
}
