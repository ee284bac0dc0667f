// Stand-in for Unity's engine (UnityEngine): the Animator. Nothing is posed; the parameters set on it are
// kept and read back, and the state that Play names is kept per layer, its time advanced each frame by the
// animator's speed (its length that of the controller's clip of that name, else Unity's 1 s of an empty
// state), so that normalizedTime progresses as the game expects. Nothing cross-fades here, and no
// controller's transitions stand, so a layer is never in a transition.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// The update and culling modes are only stored here: states advance after each frame's update
    /// by Time.deltaTime, or by Time.unscaledDeltaTime in UnscaledTime mode, and nothing is culled,
    /// unlike Unity, where AnimatePhysics steps the animator with the physics loop.
    /// </summary>
    public enum AnimatorUpdateMode { Normal = 0, AnimatePhysics = 1, UnscaledTime = 2 }
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }

    public struct AnimatorStateInfo
    {
        internal int m_FullPath;
        internal float m_NormalizedTime;

        public int fullPathHash => m_FullPath;
        public float normalizedTime => m_NormalizedTime;
    }

    public class Animator : Behaviour
    {
        private const string BaseLayer = "Base Layer.";
        private static readonly List<Animator> animators = new List<Animator>();
        private static readonly uint[] crcTable = CrcTable();
        // Run-time state, which Instantiate does not copy (as Unity's).
        [NonSerialized] private readonly Dictionary<int, object> parameters = new Dictionary<int, object>();
        [NonSerialized] private readonly Dictionary<int, State> layers = new Dictionary<int, State>();

        private sealed class State
        {
            public int FullPath;
            public float Time, Length = 1f;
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
        public void SetFloat(string name, float value) => parameters[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => parameters[id] = value;
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => parameters.TryGetValue(id, out var v) && v is float f ? f : 0f;
        public void SetInteger(string name, int value) => parameters[StringToHash(name)] = value;
        public void SetInteger(int id, int value) => parameters[id] = value;
        public void SetTrigger(string name) => parameters[StringToHash(name)] = true;
        public void SetTrigger(int id) => parameters[id] = true;

        // ---- states ----
        private State MakeState(string name, int hash)
        {
            var s = new State();
            if (name != null)
            {
                bool full = name.Contains('.');
                s.FullPath = StringToHash(full ? name : BaseLayer + name);
                AnimationClip clip = runtimeAnimatorController?.ClipNamed(full ? name.Substring(name.LastIndexOf('.') + 1) : name);
                if (clip != null) s.Length = clip.length;
            }
            else s.FullPath = hash;
            return s;
        }

        private void Start(State s, int layer, float normalizedTime)
        {
            if (!float.IsInfinity(normalizedTime)) s.Time = normalizedTime * s.Length;
            layers[Math.Max(layer, 0)] = s;
        }

        /// <summary>
        /// A layer of -1 plays on layer 0 in this stub, unlike Unity, where -1 plays the first
        /// state of that name on any layer.
        /// </summary>
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => Start(MakeState(stateName, 0), layer, normalizedTime);
        /// <summary>
        /// A state played by hash keeps the 1 s length, and its fullPathHash is the hash passed in,
        /// unlike Unity, where the state's clip sets its length.
        /// </summary>
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) => Start(MakeState(null, stateNameHash), layer, normalizedTime);

        public bool IsInTransition(int layerIndex) => false;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) =>
            layers.TryGetValue(Math.Max(layerIndex, 0), out State s) ? Info(s) : Info(new State());
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;

        private static AnimatorStateInfo Info(State s) => new AnimatorStateInfo
        {
            m_FullPath = s.FullPath, m_NormalizedTime = s.Length > 0f ? s.Time / s.Length : 0f
        };

        private void Advance(float dt)
        {
            dt *= speed;
            foreach (State s in layers.Values) s.Time += dt;
        }
    }
}
