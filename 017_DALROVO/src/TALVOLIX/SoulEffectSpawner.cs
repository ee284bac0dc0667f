/*
 * Draws short-lived soul copies of a target: an anchored soul that grows in place and a shard that
 * flies along the slash direction. SpawnSoul first offers the effect to the shared presentation
 * service, and draws locally only if the service declines. Each local ghost takes a pooled
 * SoulGhost, copies the target's current mesh or sprite into that ghost's own Mesh, and records
 * the target's pose. Every LateUpdate moves, scales and fades each active ghost along its curves
 * and submits it with Graphics.DrawMesh, so no GameObjects are created. Expired ghosts return to
 * the queue, and disabling the component returns all of them.
 */
using System;
using System.Collections.Generic;
using DALROVO;
using DALROVO.CoreSystem;
using UnityEngine;

namespace TALVOLIX
{
    /// <summary>
    /// Draws pooled soul ghosts (an anchored soul and a flying shard) copied from a target's renderer
    /// with a runtime material, unless the shared presentation service plays them instead.
    /// </summary>
    [UnityEngine.Scripting.APIUpdating.MovedFrom(true, null, "POB.Runtime")]
    public sealed class SoulEffectSpawner : MonoBehaviour, IPOBSoulEffectPresentationService
    {
        /// <summary>
        /// Set by the first instance to wake; any later instance destroys its own GameObject.
        /// </summary>
        public static SoulEffectSpawner Instance { get; private set; }

        [Header("Visual")]
        [SerializeField] private Material _soulMaterial;
        /// <summary>
        /// Alpha is multiplied each frame by the alpha curve, or by the remaining-time fraction
        /// when that curve is null.
        /// </summary>
        [SerializeField] private Color _tintColor = new Color(0.35f, 0.85f, 1f, 0.9f);
        [SerializeField] private bool _copyMainTexture = true;

        [Header("Motion")]
        [SerializeField] private float _fadeDuration = 0.7f;
        /// <summary>
        /// The base distance scaled by each kind's instant and distance multipliers; at zero the
        /// eject motion is skipped.
        /// </summary>
        [SerializeField] private float _slashDistance = 1.2f;
        [SerializeField] private float _floatUpDistance = 0.5f;
        /// <summary>
        /// Added along world Vector3.forward, so the target's rotation does not affect it, unlike
        /// _initialOffset.
        /// </summary>
        [Tooltip("初始Z轴偏移，负值在角色前面")]
        [SerializeField] private float _zOffset = -0.5f;
        /// <summary>
        /// Rotated by the target's rotation before being added to its position.
        /// </summary>
        [SerializeField] private Vector3 _initialOffset = Vector3.zero;
        /// <summary>
        /// Sets the half-width of each ghost's random sideways offset; at zero or below, that
        /// offset is not applied.
        /// </summary>
        [SerializeField] private float _sideJitter = 0.15f;
        /// <summary>
        /// Degrees per second about the ghost's local up axis, scaled by each kind's spin
        /// multiplier.
        /// </summary>
        [SerializeField] private float _spinSpeed = 45f;
        /// <summary>
        /// A constant per-second drift added only to flying shards.
        /// </summary>
        [SerializeField] private Vector3 _offsetSpeed = new Vector3(0.15f, 0.1f, 0f);

        [Header("Soul Rip Effect")]
        [Tooltip("抖动频率")]
        [SerializeField] private float _struggleFrequency = 18f;
        [Tooltip("抖动幅度")]
        [SerializeField] private float _struggleAmplitude = 0.06f;
        [Tooltip("拉伸变形")]
        [SerializeField] private float _stretchAmount = 0.12f;
        /// <summary>
        /// Drives the flying shard's travel along the slash; ending at 1.1, it carries the shard
        /// slightly past its full distance.
        /// </summary>
        [SerializeField] private AnimationCurve _ejectCurve = new AnimationCurve(
            new Keyframe(0f, 0f, 0f, 8f),
            new Keyframe(0.08f, 0.7f, 0f, 0f),
            new Keyframe(0.15f, 0.5f, 0f, 0f),
            new Keyframe(0.35f, 1f, 1f, 0f),
            new Keyframe(1f, 1.1f, 0.2f, 0f)
        );
        /// <summary>
        /// Negative values are clamped to zero when sampled.
        /// </summary>
        [SerializeField] private AnimationCurve _alphaCurve = new AnimationCurve(
            new Keyframe(0f, 0.95f),
            new Keyframe(0.08f, 1f),
            new Keyframe(0.25f, 0.8f),
            new Keyframe(0.5f, 0.45f),
            new Keyframe(1f, 0f)
        );
        /// <summary>
        /// Used only by anchored ghosts, as the lerp factor between their start and end scale.
        /// </summary>
        [Tooltip("缩放冲击曲线(0时刻的punch效果)")]
        [SerializeField] private AnimationCurve _scalePunchCurve = new AnimationCurve(
            new Keyframe(0f, 1f),
            new Keyframe(0.06f, 1.3f, 0f, 0f),
            new Keyframe(0.15f, 0.95f),
            new Keyframe(0.3f, 1f),
            new Keyframe(1f, 1f)
        );
        [Tooltip("挣扎强度曲线(前期挣扎剧烈，后期平静)")]
        [SerializeField] private AnimationCurve _struggleCurve = new AnimationCurve(
            new Keyframe(0f, 0f),
            new Keyframe(0.05f, 1f),
            new Keyframe(0.25f, 0.7f),
            new Keyframe(0.5f, 0.2f),
            new Keyframe(1f, 0f)
        );

        [Header("Anchored Soul")]
        [SerializeField] private bool _spawnAnchoredSoul = true;
        [Tooltip("锚定灵魂几乎不位移")]
        [SerializeField] private float _anchoredDistanceMul = 0.05f;
        [Tooltip("初始缩放(从小变大涌出)")]
        [SerializeField] private float _anchoredStartScale = 0.3f;
        [Tooltip("最终缩放")]
        [SerializeField] private float _anchoredEndScale = 1.3f;
        [SerializeField] private float _anchoredFloatUpMul = 0.15f;
        [SerializeField] private float _anchoredJitterMul = 0.15f;
        [SerializeField] private float _anchoredStruggleMul = 0.3f;
        [SerializeField] private float _anchoredSpinMul = 0.2f;

        [Header("Flying Shard")]
        [SerializeField] private bool _spawnFlyingShard = true;
        [SerializeField] private float _flyingDistanceMul = 1.4f;
        [SerializeField] private float _flyingInstantMul = 0.6f;
        [SerializeField] private float _flyingStartScale = 1.6f;
        [SerializeField] private float _flyingEndScale = 1.2f;
        [SerializeField] private float _flyingFloatUpMul = 1f;
        [SerializeField] private float _flyingJitterMul = 0.5f;
        [SerializeField] private float _flyingSpinMul = 2.5f;
        [SerializeField] private float _flyingStruggleMul = 0.3f;

        [Header("Pool")]
        [SerializeField] [Min(0)] private int _prewarmCount = 3;
        [SerializeField] private bool _useUnscaledTime;
        /// <summary>
        /// Stays 0 unless set, and then anchored ghosts get no instant push along the slash.
        /// </summary>
        [SerializeField] private float _anchoredInstantMul;

        [Header("Debug")]
        [SerializeField] private GameObject _debugTarget;

        /// <summary>
        /// Idle ghosts; each keeps its Mesh and property block for reuse.
        /// </summary>
        private readonly Queue<SoulGhost> _pool = new Queue<SoulGhost>();
        /// <summary>
        /// Ghosts drawn each frame; entries are removed by index while the list is walked
        /// backwards.
        /// </summary>
        private readonly List<SoulGhost> _active = new List<SoulGhost>();

        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");

        private void DebugSpawn()
        {
            // Uses this object as the target when no debug target is set.
            var target = _debugTarget ? _debugTarget : gameObject;
            SpawnSoul(target);
        }

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
            Prewarm();
        }

        private void OnEnable()
        {
            // Only the singleton registers, since a duplicate is already being destroyed.
            if (Instance == this)
            {
                POBSoulEffectPresentation.Register(this);
            }
        }

        private void OnDisable()
        {
            POBSoulEffectPresentation.Unregister(this);
            // Returns ghosts from the end so every RemoveAt is cheap and indices stay valid.
            while (_active.Count > 0)
            {
                ReturnGhost(_active.Count - 1);
            }
            _active.Clear();
        }

        private void OnDestroy()
        {
            POBSoulEffectPresentation.Unregister(this);
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void LateUpdate()
        {
            // Drawing happens after this frame's Update logic, and DrawMesh lasts only one frame,
            // so it must run every frame.
            UpdateGhosts();
        }

        public GameObject SpawnSoul(GameObject target)
        {
            return SpawnSoul(target, Vector3.zero, 0);
        }

        /// <summary>
        /// Returns null on every path, including success.
        /// </summary>
        public GameObject SpawnSoul(GameObject target, Vector3 slashDirection, int facingDirection)
        {
            if (!_soulMaterial)
            {
                Debug.LogWarning("[SoulEffectSpawner] SpawnSoul 失败：未配置灵魂材质(_soulMaterial)。");
                return null;
            }
            if (!target)
            {
                Debug.LogWarning("[SoulEffectSpawner] SpawnSoul 失败：target 为 null。");
                return null;
            }

            // Prefer the shared soul-ghost presentation; otherwise draw the ghosts locally.
            if (POBTcePresentationServices.TryPlaySoulGhost(
                    target,
                    slashDirection,
                    facingDirection,
                    _soulMaterial,
                    _tintColor,
                    _fadeDuration,
                    _copyMainTexture,
                    _spawnAnchoredSoul,
                    _spawnFlyingShard,
                    _initialOffset,
                    _zOffset,
                    _slashDistance * _flyingDistanceMul,
                    _floatUpDistance * _flyingFloatUpMul))
            {
                // The service played the effect, so no local ghosts are drawn.
                return null;
            }

            if (_spawnAnchoredSoul)
            {
                SpawnSingleGhost(target, slashDirection, facingDirection,
                    _anchoredDistanceMul, _anchoredInstantMul,
                    _anchoredStartScale, _anchoredEndScale,
                    _anchoredFloatUpMul, _anchoredJitterMul, _anchoredSpinMul, _anchoredStruggleMul,
                    isAnchored: true);
            }

            if (_spawnFlyingShard)
            {
                SpawnSingleGhost(target, slashDirection, facingDirection,
                    _flyingDistanceMul, _flyingInstantMul,
                    _flyingStartScale, _flyingEndScale,
                    _flyingFloatUpMul, _flyingJitterMul, _flyingSpinMul, _flyingStruggleMul,
                    isAnchored: false);
            }

            return null;
        }

        private void SpawnSingleGhost(GameObject target, Vector3 slashDirection, int facingDirection, 
            float distanceMul, float instantMul,
            float startScale, float endScale,
            float floatUpMul, float jitterMul, float spinMul, float struggleMul, bool isAnchored)
        {
            // The ghost is rented before the build; if the build fails, it goes back to the pool.
            SoulGhost ghost = RentGhost();
            Transform objTransform = target.transform;

            // An explicit direction wins; otherwise a facing of 1 or -1 picks world right or left;
            // failing both, the target's right axis is used.
            Vector3 slashDir;
            if (slashDirection.sqrMagnitude > 0.0001f)
            {
                slashDir = slashDirection.normalized;
            }
            else if (facingDirection != 0)
            {
                slashDir = Vector3.right * facingDirection;
            }
            else
            {
                slashDir = objTransform.right;
            }

            if (slashDir == Vector3.zero)
            {
                slashDir = Vector3.right;
            }

            // For a rightward slash, Cross((1,0,0),(0,1,0)) = (0,0,1), so the side axis is world
            // depth. A vertical slash gives a zero cross, so world right is used instead.
            Vector3 sideDir = Vector3.Cross(slashDir, Vector3.up);
            if (sideDir == Vector3.zero)
            {
                sideDir = Vector3.Cross(slashDir, Vector3.right);
            }
            sideDir.Normalize();

            // Negative multipliers become 0; spinMul is not clamped, so a negative value reverses
            // the spin.
            float distMul = Mathf.Max(0f, distanceMul);
            float instMul = Mathf.Max(0f, instantMul);
            float floatMul = Mathf.Max(0f, floatUpMul);
            float jitterMultiplier = Mathf.Max(0f, jitterMul);
            float struggleMultiplier = Mathf.Max(0f, struggleMul);

            ghost.Layer = target.layer;
            // Each ghost keeps the clock of its target's Core, so hit-stop or slow motion on that
            // Core also slows the ghost.
            ghost.Clock = ResolveClock(target);
            // The spawn pose is captured once; the ghost does not follow the target afterwards.
            ghost.BasePosition = objTransform.position + objTransform.rotation * _initialOffset + Vector3.forward * _zOffset;
            ghost.BaseRotation = objTransform.rotation;
            ghost.BaseScale = objTransform.lossyScale;
            ghost.SlashDirection = slashDir;
            ghost.SideDirection = sideDir;
            ghost.DistanceMultiplier = distMul;
            // With the defaults a flying shard starts 1.2 * 0.6 = 0.72 units along the slash,
            // while an anchored ghost starts at 0.
            ghost.InstantOffset = slashDir * (_slashDistance * instMul);
            // For a flying shard the range is ±0.15 * 0.5 = ±0.075.
            ghost.SideOffset = sideDir * UnityEngine.Random.Range(-_sideJitter * jitterMultiplier, _sideJitter * jitterMultiplier);
            ghost.Drift = isAnchored ? Vector3.zero : _offsetSpeed;
            ghost.SpinSpeed = _spinSpeed * spinMul;
            ghost.StartScale = Mathf.Max(0.01f, startScale);
            ghost.EndScale = Mathf.Max(0.01f, endScale);
            ghost.FloatUpMultiplier = floatMul;
            ghost.StruggleMultiplier = struggleMultiplier;
            // A random phase keeps ghosts that spawn together from wobbling in sync.
            ghost.StrugglePhase = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            ghost.IsAnchored = isAnchored;
            ghost.Duration = Mathf.Max(0.01f, _fadeDuration);
            ghost.TimeLeft = ghost.Duration;
            // Texture state is reset here because the build step may leave it unset on failure.
            ghost.HasMainTex = false;
            ghost.MainTex = null;

            if (!TryBuildGhost(target, ghost))
            {
                ReturnGhost(ghost);
                return;
            }

            _active.Add(ghost);
        }

        /// <summary>
        /// Tries the sources in a fixed order: a skinned mesh, a Spine mesh, a plain mesh, then a
        /// sprite. The first usable one wins.
        /// </summary>
        private bool TryBuildGhost(GameObject target, SoulGhost ghost)
        {
            var skinned = target.GetComponent<SkinnedMeshRenderer>();
            if (skinned != null)
            {
                var mesh = EnsureMesh(ghost);
                // Baking captures the skinned mesh's current pose into the ghost's own Mesh.
                skinned.BakeMesh(mesh);
                return SetupMeshGhost(mesh, skinned, ghost);
            }

            var skeletonRenderer = target.GetComponent<Spine.Unity.SkeletonRenderer>();
            if (skeletonRenderer != null)
            {
                var sourceMeshFilter = skeletonRenderer.GetComponent<MeshFilter>();
                var sourceRenderer = skeletonRenderer.GetComponent<MeshRenderer>();
                var sourceMesh = sourceMeshFilter ? sourceMeshFilter.sharedMesh : null;
                // Spine and plain meshes are copied only if their data is readable from the CPU.
                if (sourceMesh && sourceMesh.isReadable && sourceRenderer)
                {
                    var mesh = EnsureMesh(ghost);
                    CopyMesh(sourceMesh, mesh);
                    return SetupMeshGhost(mesh, sourceRenderer, ghost);
                }
            }

            var meshFilter = target.GetComponent<MeshFilter>();
            var meshRenderer = target.GetComponent<MeshRenderer>();
            if (meshFilter && meshRenderer && meshFilter.sharedMesh && meshFilter.sharedMesh.isReadable)
            {
                var mesh = EnsureMesh(ghost);
                CopyMesh(meshFilter.sharedMesh, mesh);
                return SetupMeshGhost(mesh, meshRenderer, ghost);
            }

            var spriteRenderer = target.GetComponent<SpriteRenderer>();
            if (spriteRenderer && SetupSpriteGhost(spriteRenderer, ghost))
            {
                return true;
            }

            // A target with none of these renderers gets no ghost.
            return false;
        }

        private bool SetupMeshGhost(Mesh mesh, Renderer sourceRenderer, SoulGhost ghost)
        {
            if (!mesh)
            {
                return false;
            }

            ghost.Mesh = mesh;

            // The texture comes from the source renderer's shared material, and only if that
            // material has a _MainTex property.
            if (_copyMainTexture && sourceRenderer && sourceRenderer.sharedMaterial &&
                sourceRenderer.sharedMaterial.HasProperty(MainTexId))
            {
                ghost.MainTex = sourceRenderer.sharedMaterial.mainTexture;
                // The implicit UnityEngine.Object-to-bool conversion makes this false when the
                // material has no main texture.
                ghost.HasMainTex = ghost.MainTex;
            }
            else
            {
                ghost.MainTex = null;
                ghost.HasMainTex = false;
            }

            return true;
        }

        private bool SetupSpriteGhost(SpriteRenderer source, SoulGhost ghost)
        {
            var sprite = source.sprite;
            if (!sprite)
            {
                return false;
            }

            var mesh = EnsureMesh(ghost);
            CopySprite(sprite, mesh);
            ghost.Mesh = mesh;

            // For sprites the check is made on the soul material instead, and the texture is the
            // sprite's atlas texture.
            if (_copyMainTexture && sprite.texture && _soulMaterial && _soulMaterial.HasProperty(MainTexId))
            {
                ghost.MainTex = sprite.texture;
                ghost.HasMainTex = true;
            }
            else
            {
                ghost.MainTex = null;
                ghost.HasMainTex = false;
            }

            return true;
        }

        private void UpdateGhosts()
        {
            if (_active.Count == 0)
            {
                return;
            }

            // Material capabilities are checked once per frame, not per ghost.
            bool material = _soulMaterial;
            bool hasColor = material && _soulMaterial.HasProperty(ColorId);
            bool hasMainTex = material && _soulMaterial.HasProperty(MainTexId);

            for (int i = _active.Count - 1; i >= 0; i--)
            {
                var ghost = _active[i];
                // Unscaled time, when enabled, ignores each ghost's clock; a negative clock delta
                // counts as 0.
                float delta = _useUnscaledTime ? Time.unscaledDeltaTime : Mathf.Max(0f, ghost.Clock.DeltaTime);
                ghost.TimeLeft -= delta;

                if (ghost.TimeLeft <= 0f)
                {
                    ReturnGhost(i);
                    continue;
                }

                // A ghost whose Mesh was destroyed is recycled instead of drawn.
                if (!ghost.Mesh)
                {
                    ReturnGhost(i);
                    continue;
                }

                float elapsed = ghost.Duration - ghost.TimeLeft;
                // Normalized age from 0 to 1; for example, 0.35 s into 0.7 s gives t = 0.5.
                float t = Mathf.Clamp01(elapsed / ghost.Duration);

                Vector3 offset = ghost.BasePosition + ghost.InstantOffset;

                // Flying defaults at t = 1: 1.2 * 1.4 * 1.1 = 1.848 units along the slash, on top
                // of the 0.72 instant offset.
                if (!ghost.IsAnchored && _slashDistance != 0f && _ejectCurve != null)
                {
                    float ejectSignal = _ejectCurve.Evaluate(t);
                    offset += ghost.SlashDirection * (_slashDistance * ghost.DistanceMultiplier * ejectSignal);
                }

                if (_floatUpDistance != 0f)
                {
                    // The rise is linear in t; a flying shard rises 0.5 * 1 = 0.5 units over its
                    // life.
                    offset += Vector3.up * (_floatUpDistance * ghost.FloatUpMultiplier * t);
                }

                if (_sideJitter > 0f)
                {
                    // The sideways offset follows sin(πt): zero at the start and end, full at t =
                    // 0.5.
                    offset += ghost.SideOffset * Mathf.Sin(t * Mathf.PI);
                }

                if (_struggleAmplitude > 0f && _struggleFrequency > 0f && ghost.StruggleMultiplier > 0f)
                {
                    float struggleStrength = _struggleCurve != null ? _struggleCurve.Evaluate(t) : 1f - t;
                    float struggleTime = elapsed * _struggleFrequency + ghost.StrugglePhase;
                    
                    // The weights in each axis sum to 1, so both terms stay within ±1 before
                    // scaling by the amplitude (0.06 * strength * 0.3 by default).
                    float struggleX = Mathf.Sin(struggleTime) * 0.7f + Mathf.Sin(struggleTime * 2.3f) * 0.3f;
                    float struggleZ = Mathf.Cos(struggleTime * 1.7f) * 0.5f + Mathf.Sin(struggleTime * 3.1f) * 0.5f;
                    
                    Vector3 rippleOffset = (ghost.SideDirection * struggleX + Vector3.up * struggleZ) * (_struggleAmplitude * struggleStrength * ghost.StruggleMultiplier);
                    offset += rippleOffset;
                }

                if (ghost.Drift != Vector3.zero)
                {
                    // Drift grows with elapsed time; after 0.7 s the default drift is (0.105,
                    // 0.07, 0).
                    offset += ghost.Drift * elapsed;
                }

                Quaternion rotation = ghost.BaseRotation;
                if (Mathf.Abs(ghost.SpinSpeed) > 0.01f)
                {
                    // A flying shard spins at 45 * 2.5 = 112.5 degrees per second, reaching 78.75
                    // degrees by 0.7 s.
                    rotation *= Quaternion.AngleAxis(ghost.SpinSpeed * elapsed, Vector3.up);
                }

                // Flying shards lerp linearly from 1.6 to 1.2. For anchored ghosts the punch curve
                // is the lerp factor: LerpUnclamped(0.3, 1.3, 1) = 1.3 at t = 0, and a curve value
                // of 1.3 gives 1.6 at t = 0.06.
                float scaleT = ghost.IsAnchored ? (_scalePunchCurve != null ? _scalePunchCurve.Evaluate(t) : t) : t;
                float scaleMul = Mathf.LerpUnclamped(ghost.StartScale, ghost.EndScale, scaleT);
                
                Vector3 scale = ghost.BaseScale * scaleMul;

                // During the first 40% of its life a flying shard widens and thins; at t = 0.2, x
                // grows by 1.12 and y shrinks by 1/√1.12 ≈ 0.945.
                if (!ghost.IsAnchored && _stretchAmount > 0f && t < 0.4f)
                {
                    float stretchT = t / 0.4f;
                    float stretchSignal = 1f + _stretchAmount * Mathf.Sin(stretchT * Mathf.PI);
                    scale.x *= stretchSignal;
                    scale.y *= 1f / Mathf.Sqrt(stretchSignal);
                }

                MaterialPropertyBlock block = ghost.Block;
                // The block is reused across frames, so values from the last frame are cleared
                // first.
                block.Clear();

                if (hasColor)
                {
                    float alphaSignal = _alphaCurve != null ? Mathf.Max(0f, _alphaCurve.Evaluate(t)) : Mathf.Clamp01(ghost.TimeLeft / ghost.Duration);
                    Color tint = _tintColor;
                    tint.a *= alphaSignal;
                    block.SetColor(ColorId, tint);
                }

                if (ghost.HasMainTex && hasMainTex && ghost.MainTex)
                {
                    block.SetTexture(MainTexId, ghost.MainTex);
                }

                Matrix4x4 trs = Matrix4x4.TRS(offset, rotation, scale);
                // Drawn to every camera on the ghost's captured layer, with shadows and light
                // probes off.
                Graphics.DrawMesh(ghost.Mesh, trs, _soulMaterial, ghost.Layer, null, 0, block, false, false, false);
            }
        }

        private void ReturnGhost(int index)
        {
            SoulGhost ghost = _active[index];
            _active.RemoveAt(index);
            // Removed from the active list before pooling, so no ghost is ever in both.
            ReturnGhost(ghost);
        }

        private void ReturnGhost(SoulGhost ghost)
        {
            // Clears the per-spawn state; the Mesh is emptied but kept, so a rented ghost reuses
            // its allocation.
            ghost.TimeLeft = 0f;
            ghost.MainTex = null;
            ghost.HasMainTex = false;
            ghost.Drift = Vector3.zero;
            ghost.SideDirection = Vector3.zero;
            ghost.StruggleMultiplier = 0f;
            ghost.StrugglePhase = 0f;
            ghost.IsAnchored = false;
            ghost.StartScale = 1f;
            ghost.EndScale = 1f;
            ghost.Mesh?.Clear();
            ghost.Block?.Clear();
            // Drops the clock reference so a pooled ghost does not hold onto its old Core's clock.
            ghost.Clock = null;
            _pool.Enqueue(ghost);
        }

        private void Prewarm()
        {
            for (int i = 0; i < _prewarmCount; i++)
            {
                _pool.Enqueue(CreateGhost());
            }
        }

        private SoulGhost RentGhost()
        {
            // An empty pool grows by creating a new ghost, so the pool has no size limit.
            return _pool.Count > 0 ? _pool.Dequeue() : CreateGhost();
        }

        private SoulGhost CreateGhost()
        {
            return new SoulGhost
            {
                Mesh = new Mesh { name = "SoulGhostMesh" },
                Block = new MaterialPropertyBlock()
            };
        }

        private static IGameplayClock ResolveClock(GameObject target)
        {
            Core core = target ? target.GetComponentInParent<Core>() : null;
            // Uses the nearest Core up the hierarchy, or the Environment clock when none exists.
            return core ? GameplayClock.For(core) : GameplayClock.For(TimeDomain.Environment);
        }

        private static Mesh EnsureMesh(SoulGhost ghost)
        {
            // Creates a new Mesh if the pooled one was destroyed.
            if (!ghost.Mesh)
            {
                ghost.Mesh = new Mesh { name = "SoulGhostMesh" };
            }
            // Marked dynamic because the same Mesh is rewritten on every spawn.
            ghost.Mesh.MarkDynamic();
            ghost.Mesh.Clear();
            return ghost.Mesh;
        }

        private static void CopyMesh(Mesh source, Mesh target)
        {
            target.Clear();
            // Vertices are assigned before triangles, because the mesh was cleared and triangle
            // indices must refer to existing vertices.
            target.vertices = source.vertices;
            target.triangles = source.triangles;

            var uv = source.uv;
            // Only non-empty optional channels are copied.
            if (uv != null && uv.Length > 0)
            {
                target.uv = source.uv;
            }

            var normals = source.normals;
            if (normals != null && normals.Length > 0)
            {
                target.normals = source.normals;
            }

            var tangents = source.tangents;
            if (tangents != null && tangents.Length > 0)
            {
                target.tangents = source.tangents;
            }

            var colors = source.colors;
            if (colors != null && colors.Length > 0)
            {
                target.colors = source.colors;
            }

            var colors32 = source.colors32;
            if (colors32 != null && colors32.Length > 0)
            {
                target.colors32 = source.colors32;
            }

            target.RecalculateBounds();
        }

        private static void CopySprite(Sprite sprite, Mesh target)
        {
            target.Clear();

            var localVerts = sprite.vertices;
            var localTris = sprite.triangles;
            var uv = sprite.uv;

            Vector3[] verts = new Vector3[localVerts.Length];
            // Widens the sprite's Vector2 vertices to Vector3 with z = 0.
            for (int i = 0; i < localVerts.Length; i++)
            {
                verts[i] = localVerts[i];
            }

            int[] tris = new int[localTris.Length];
            // Widens the sprite's ushort indices to the int array that Mesh.triangles takes.
            for (int i = 0; i < localTris.Length; i++)
            {
                tris[i] = localTris[i];
            }

            target.vertices = verts;
            target.uv = uv;
            target.triangles = tris;
            // Clears vertex colors so the material's color is not multiplied by old values.
            target.colors = null;
            target.colors32 = null;
            target.RecalculateBounds();
        }

        private sealed class SoulGhost
        {
            public Mesh Mesh;
            public MaterialPropertyBlock Block;
            public Texture MainTex;
            public bool HasMainTex;
            public Vector3 BasePosition;
            public Quaternion BaseRotation;
            public Vector3 BaseScale;
            public Vector3 SlashDirection;
            public Vector3 SideDirection;
            public Vector3 SideOffset;
            public Vector3 InstantOffset;
            public Vector3 Drift;
            public float SpinSpeed;
            public float DistanceMultiplier;
            public float FloatUpMultiplier;
            public float StartScale;
            public float EndScale;
            public float StruggleMultiplier;
            public float StrugglePhase;
            public bool IsAnchored;
            public float Duration;
            public float TimeLeft;
            public int Layer;
            public IGameplayClock Clock;
        }
    }
}
