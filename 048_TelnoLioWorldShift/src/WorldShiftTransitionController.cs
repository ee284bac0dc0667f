/*
 * Runs a radial scan that moves a set of participant objects from one world layer to the other.
 * PlayTo fixes the origin and the start and end radius. Update then drives Tick, which eases the
 * radius, writes the shader globals and sizes a scan-front object. At the end, Tick shows only
 * participants on the new layer and raises TransitionCompleted. When the profile selects the
 * stencil backend, the controller also registers itself and its scan in the shared stencil state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TelnoLio.WorldShift
{
    [DisallowMultipleComponent]
    public sealed class WorldShiftTransitionController : MonoBehaviour
    {
        /// <summary>
        /// Caps each Update step at one thirtieth of a second, so a frame hitch advances the scan
        /// by at most about 33 ms instead of jumping ahead; Tick called directly is not capped.
        /// </summary>
        private const float MaxUpdateDeltaTime = 1f / 30f;

        [Header("References")]
        [SerializeField] private WorldShiftTransitionProfile profile;
        [SerializeField] private Transform scanOrigin;
        [SerializeField] private Transform scanFrontRoot;
        [SerializeField] private Transform participantRoot;
        /// <summary>
        /// Filled from participantRoot's children when empty; SetParticipants replaces it with a
        /// list without nulls or duplicates.
        /// </summary>
        [SerializeField] private WorldShiftParticipant[] participants;

        [Header("State")]
        [SerializeField] private WorldShiftLayer initialLayer;
        [SerializeField] private bool playOnStart;
        [SerializeField] private WorldShiftLayer playOnStartTarget = WorldShiftLayer.Underworld;
        [SerializeField] [Min(0f)] private float playOnStartDelay = 0.25f;
        [SerializeField] [Min(0)] private int playOnStartWarmupFrames = 3;
        [SerializeField] private WorldShiftTransitionMode stencilMode;

        private float elapsed;
        private float scanFromRadius;
        private float scanToRadius;
        private float currentScanRadius;
        private Vector3 activeScanOrigin;
        private WorldShiftLayer targetLayer;
        /// <summary>
        /// True only when the scan front was instantiated from the profile prefab; OnDestroy
        /// destroys the object only then, leaving an assigned one alone.
        /// </summary>
        private bool ownsScanFrontRoot;
        /// <summary>
        /// Set once a session has begun on an active controller; BeginPlaySession ignores a second
        /// unforced call while it is set.
        /// </summary>
        private bool playSessionStarted;
        private Coroutine playOnStartRoutine;

        public event Action<WorldShiftLayer> TransitionStarted;
        public event Action<WorldShiftLayer> TransitionCompleted;

        public WorldShiftTransitionProfile Profile
        {
            get => profile;
            set
            {
                profile = value;
                // A new profile may switch the render backend, so registration is recomputed at
                // once.
                UpdateStencilRuntimeRegistration();
            }
        }

        public Transform ScanOrigin
        {
            get => scanOrigin;
            set => scanOrigin = value;
        }

        public Transform ScanFrontRoot
        {
            get => scanFrontRoot;
            set => scanFrontRoot = value;
        }

        public Transform ParticipantRoot
        {
            get => participantRoot;
            set => participantRoot = value;
        }

        public WorldShiftLayer InitialLayer
        {
            get => initialLayer;
            set => initialLayer = value;
        }

        public bool PlayOnStart
        {
            get => playOnStart;
            set => playOnStart = value;
        }

        public WorldShiftLayer PlayOnStartTarget
        {
            get => playOnStartTarget;
            set => playOnStartTarget = value;
        }

        public float PlayOnStartDelay
        {
            get => playOnStartDelay;
            set => playOnStartDelay = Mathf.Max(0f, value);
        }

        public int PlayOnStartWarmupFrames
        {
            get => playOnStartWarmupFrames;
            set => playOnStartWarmupFrames = Mathf.Max(0, value);
        }

        public WorldShiftTransitionMode StencilMode
        {
            get => stencilMode;
            set => stencilMode = value;
        }

        public bool IsPlaying { get; private set; }
        public WorldShiftLayer CurrentLayer { get; private set; }

        /// <summary>
        /// Fallbacks used when no profile is assigned; with a profile, every value comes from it.
        /// </summary>
        private float Duration => profile != null ? profile.Duration : 1.35f;
        private float ScanStartRadius => profile != null ? profile.ScanStartRadius : 0f;
        private float ScanEndRadius => profile != null ? profile.ScanEndRadius : 10.8f;
        private float EdgeWidth => profile != null ? profile.EdgeWidth : 0.34f;
        private float NoiseScale => profile != null ? profile.NoiseScale : 1.2f;
        private float NoiseStrength => profile != null ? profile.NoiseStrength : 0.04f;
        private Color EdgeColor => profile != null ? profile.EdgeColor : new Color(0.42f, 0.96f, 1f, 1f);
        private float ScanFrontYOffset => profile != null ? profile.ScanFrontYOffset : 0f;

        private void OnEnable()
        {
            // The reset clears IsPlaying first, so the registration below only adds the controller
            // and never republishes an old scan.
            ResetToInitialLayer();
            UpdateStencilRuntimeRegistration();
        }

        private void Start()
        {
            if (!Application.isPlaying)
            {
                return;
            }

            BeginPlaySession();
        }

        private void OnDisable()
        {
            WorldShiftStencilRuntimeState.Unregister(this);

            if (playOnStartRoutine != null)
            {
                StopCoroutine(playOnStartRoutine);
                playOnStartRoutine = null;
            }

            IsPlaying = false;
            playSessionStarted = false;
            // Writes the active flag as 0 so no scan stays flagged as running while the controller
            // is off.
            SetScanGlobalsInactive();
            SetScanFrontVisible(false);
        }

        private void OnDestroy()
        {
            WorldShiftStencilRuntimeState.Unregister(this);
            SetScanGlobalsInactive();

            // Destroy is used in play mode and DestroyImmediate in the editor outside play mode.
            if (ownsScanFrontRoot && scanFrontRoot != null)
            {
                if (Application.isPlaying)
                {
                    Destroy(scanFrontRoot.gameObject);
                }
                else
                {
                    DestroyImmediate(scanFrontRoot.gameObject);
                }
            }
        }

        private void Update()
        {
            Tick(ClampUpdateDeltaTime(Time.deltaTime));
        }

        public void PlayTo(WorldShiftLayer target, Transform originOverride = null)
        {
            // Proceeds in play mode or in the editor, so PlayTo also works in edit mode.
            if (!Application.isPlaying && !Application.isEditor)
            {
                return;
            }

            // Asking for the current layer while idle only reapplies it; during a scan, the same
            // request reverses toward that layer instead.
            if (!IsPlaying && target == CurrentLayer)
            {
                SnapTo(CurrentLayer);
                return;
            }

            var wasPlaying = IsPlaying;
            targetLayer = target;
            elapsed = 0f;
            IsPlaying = true;
            activeScanOrigin = originOverride != null ? originOverride.position : GetScanOriginPosition();
            // An interrupted scan restarts from its current radius, so reversing does not jump.
            // Example: toward Underworld with start 0 and end 10.8, interrupted at 4.0, a Toggle
            // back runs 4.0 to 0 over a full Duration.
            scanFromRadius = wasPlaying
                ? currentScanRadius
                : targetLayer == WorldShiftLayer.Underworld ? ScanStartRadius : ScanEndRadius;
            // Going to Underworld grows the circle to ScanEndRadius; going to Overworld shrinks it
            // back to ScanStartRadius.
            scanToRadius = targetLayer == WorldShiftLayer.Underworld ? ScanEndRadius : ScanStartRadius;

            SetParticipantsVisible(true);
            EnsureScanFrontRoot();
            SetScanFrontVisible(true);

            // Writes the globals and positions the front for progress 0 at once, so the scan shows
            // before the next Update.
            ApplyScanState(0f);
            RegisterActiveStencilState();
            TransitionStarted?.Invoke(targetLayer);
        }

        public void Toggle(Transform originOverride = null)
        {
            // While playing, this toggles relative to the pending target, so two quick toggles
            // return to the original destination.
            var nextTarget = IsPlaying
                ? Opposite(targetLayer)
                : Opposite(CurrentLayer);

            PlayTo(nextTarget, originOverride);
        }

        public void SnapTo(WorldShiftLayer layer)
        {
            IsPlaying = false;
            CurrentLayer = layer;
            targetLayer = layer;
            activeScanOrigin = GetScanOriginPosition();
            // Underworld rests at the end radius and Overworld at the start radius, which is where
            // a finished scan leaves the circle.
            currentScanRadius = layer == WorldShiftLayer.Underworld ? ScanEndRadius : ScanStartRadius;
            ApplyStableLayer();
            SetScanGlobalsInactive();
            EnsureScanFrontRoot();
            PositionScanFront(activeScanOrigin, currentScanRadius);
            SetScanFrontVisible(false);
        }

        public void SetParticipants(IEnumerable<WorldShiftParticipant> newParticipants)
        {
            if (newParticipants == null)
            {
                participants = Array.Empty<WorldShiftParticipant>();
                return;
            }

            var list = new List<WorldShiftParticipant>();
            foreach (var participant in newParticipants)
            {
                if (participant != null && !list.Contains(participant))
                {
                    list.Add(participant);
                }
            }

            participants = list.ToArray();
        }

        public void RebuildParticipants()
        {
            var root = participantRoot != null ? participantRoot : transform;
            // Includes inactive children, so participants that are hidden at the time are still
            // found.
            participants = root.GetComponentsInChildren<WorldShiftParticipant>(true);
        }

        public void Tick(float deltaTime)
        {
            if (!IsPlaying)
            {
                return;
            }

            // Every participant is reshown on each scan frame, and the stencil state is
            // republished, restoring it if it was cleared meanwhile.
            SetParticipantsVisible(true);
            RegisterActiveStencilState();
            elapsed += Mathf.Max(0f, deltaTime);
            // A zero or negative Duration finishes in one tick. Example: Duration 1.35 and elapsed
            // 0.675 give progress 0.5, which SmoothStep keeps at 0.5 while easing both ends.
            var progress = Mathf.Clamp01(Duration > 0f ? elapsed / Duration : 1f);
            var eased = Mathf.SmoothStep(0f, 1f, progress);

            ApplyScanState(eased);

            // The last tick applies an eased value of 1 first, so the radius lands exactly on
            // scanToRadius before the globals go inactive.
            if (progress >= 1f)
            {
                CurrentLayer = targetLayer;
                IsPlaying = false;
                // Cleared before the event fires, so a handler that starts a new scan publishes a
                // fresh state that is not wiped here.
                WorldShiftStencilRuntimeState.ClearActiveState(this);
                SetScanGlobalsInactive();
                ApplyStableLayer();
                SetScanFrontVisible(false);
                TransitionCompleted?.Invoke(CurrentLayer);
            }
        }

        private void ApplyStableLayer()
        {
            if (participants == null || participants.Length == 0)
            {
                return;
            }

            for (int i = 0; i < participants.Length; i++)
            {
                var participant = participants[i];
                if (participant != null)
                {
                    // Each participant is shown only if its layer equals CurrentLayer.
                    participant.SetRenderersVisible(participant.Layer == CurrentLayer);
                }
            }
        }

        private void SetParticipantsVisible(bool visible)
        {
            // An empty list is rebuilt from the hierarchy first; GetComponentsInChildren returns
            // an array, never null, so the loop is safe to run.
            if (participants == null || participants.Length == 0)
            {
                RebuildParticipants();
            }

            for (int i = 0; i < participants.Length; i++)
            {
                if (participants[i] != null)
                {
                    participants[i].SetRenderersVisible(visible);
                }
            }
        }

        private void ApplyScanState(float progress)
        {
            var radius = Mathf.Lerp(scanFromRadius, scanToRadius, progress);
            currentScanRadius = radius;
            // Direction is +1 toward Underworld and -1 toward Overworld.
            var direction = targetLayer == WorldShiftLayer.Underworld ? 1f : -1f;

            WorldShiftShaderGlobals.SetActive(activeScanOrigin, radius, EdgeWidth, direction, NoiseScale, NoiseStrength, EdgeColor);
            PositionScanFront(activeScanOrigin, radius);
        }

        private void SetScanGlobalsInactive()
        {
            var direction = targetLayer == WorldShiftLayer.Underworld ? 1f : -1f;
            // Keeps the origin and radius at their last values while the active flag drops to 0.
            WorldShiftShaderGlobals.SetInactive(activeScanOrigin, currentScanRadius, EdgeWidth, direction, NoiseScale, NoiseStrength, EdgeColor);
        }

        private Vector3 GetScanOriginPosition()
        {
            return scanOrigin != null ? scanOrigin.position : transform.position;
        }

        private void PositionScanFront(Vector3 origin, float radius)
        {
            if (scanFrontRoot == null)
            {
                return;
            }

            scanFrontRoot.position = origin + Vector3.up * ScanFrontYOffset;
            // Scale equals the scan diameter, floored at 0.001 so a zero radius never gives a zero
            // scale. Example: radius 5.4 gives 10.8 on every axis.
            var diameter = Mathf.Max(radius * 2f, 0.001f);
            scanFrontRoot.localScale = new Vector3(diameter, diameter, diameter);
        }

        private void SetScanFrontVisible(bool visible)
        {
            if (scanFrontRoot != null)
            {
                scanFrontRoot.gameObject.SetActive(visible);
            }
        }

        private void EnsureScanFrontRoot()
        {
            // A prefab is instantiated only when no front is assigned, so a front set in the
            // inspector is never replaced.
            if (scanFrontRoot != null || profile == null || profile.ScanFrontPrefab == null)
            {
                return;
            }

            var instance = Instantiate(profile.ScanFrontPrefab, transform);
            instance.name = profile.ScanFrontPrefab.name;
            scanFrontRoot = instance.transform;
            ownsScanFrontRoot = true;
        }

        private static WorldShiftLayer Opposite(WorldShiftLayer layer)
        {
            return layer == WorldShiftLayer.Underworld
                ? WorldShiftLayer.Overworld
                : WorldShiftLayer.Underworld;
        }

        private static float ClampUpdateDeltaTime(float deltaTime)
        {
            // Clamps to between 0 and 1/30 s; for example, a 0.1 s frame advances only 0.0333 s.
            return Mathf.Min(Mathf.Max(0f, deltaTime), MaxUpdateDeltaTime);
        }

        private void ResetToInitialLayer()
        {
            IsPlaying = false;
            CurrentLayer = initialLayer;
            targetLayer = initialLayer;
            activeScanOrigin = GetScanOriginPosition();
            currentScanRadius = initialLayer == WorldShiftLayer.Underworld ? ScanEndRadius : ScanStartRadius;

            // Gathers participants on enable if none are set, so ApplyStableLayer has something to
            // act on.
            if (participants == null || participants.Length == 0)
            {
                RebuildParticipants();
            }

            ApplyStableLayer();
            WorldShiftStencilRuntimeState.ClearActiveState(this);
            SetScanGlobalsInactive();
            EnsureScanFrontRoot();
            PositionScanFront(activeScanOrigin, currentScanRadius);
            SetScanFrontVisible(false);
        }

        /// <summary>
        /// After a scene loads in play mode, every controller, inactive ones included, is forced to
        /// begin a fresh session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void ResetAllControllersForPlayMode()
        {
            var controllers = FindObjectsOfType<WorldShiftTransitionController>(true);
            for (int i = 0; i < controllers.Length; i++)
            {
                if (controllers[i] != null)
                {
                    controllers[i].BeginPlaySession(true);
                }
            }
        }

        private void BeginPlaySession(bool force = false)
        {
            // Start and the load hook can both call this; without force only the first call starts
            // a session. An inactive controller is only reset, and its session starts with Start.
            if (playSessionStarted && !force)
            {
                return;
            }

            // A pending auto-play from an earlier session is cancelled, so a forced restart cannot
            // play twice.
            if (playOnStartRoutine != null)
            {
                StopCoroutine(playOnStartRoutine);
                playOnStartRoutine = null;
            }

            playSessionStarted = isActiveAndEnabled;
            ResetToInitialLayer();
            UpdateStencilRuntimeRegistration();

            if (!Application.isPlaying || !playOnStart || !isActiveAndEnabled)
            {
                return;
            }

            // Any delay or warmup moves the first PlayTo into a coroutine; with both at zero, it
            // plays within this call.
            if (playOnStartDelay > 0f || playOnStartWarmupFrames > 0)
            {
                playOnStartRoutine = StartCoroutine(PlayOnStartAfterDelay());
                return;
            }

            PlayTo(playOnStartTarget);
        }

        private System.Collections.IEnumerator PlayOnStartAfterDelay()
        {
            // Waits one frame, then the warmup frames, then the delay, in that order.
            yield return null;

            var warmupFrames = Mathf.Max(0, playOnStartWarmupFrames);
            for (int i = 0; i < warmupFrames; i++)
            {
                yield return new WaitForEndOfFrame();
            }

            // Real time since startup is used, so the delay still elapses when Time.timeScale is
            // 0.
            var startTime = Time.realtimeSinceStartup;
            while (Time.realtimeSinceStartup - startTime < playOnStartDelay)
            {
                yield return null;
            }

            playOnStartRoutine = null;
            // Checked again because the component may have been disabled, or playOnStart turned
            // off, during the wait.
            if (isActiveAndEnabled && playOnStart)
            {
                PlayTo(playOnStartTarget);
            }
        }

        private void UpdateStencilRuntimeRegistration()
        {
            // Registration needs a profile on the stencil backend and an active component; in any
            // other case the controller and its state are removed.
            if (profile != null &&
                profile.RenderBackend == WorldShiftRenderBackend.StencilRendererFeature &&
                isActiveAndEnabled)
            {
                WorldShiftStencilRuntimeState.Register(this);
                if (IsPlaying)
                {
                    RegisterActiveStencilState();
                }
                return;
            }

            WorldShiftStencilRuntimeState.Unregister(this);
        }

        private void RegisterActiveStencilState()
        {
            if (profile == null ||
                profile.RenderBackend != WorldShiftRenderBackend.StencilRendererFeature ||
                !isActiveAndEnabled)
            {
                return;
            }

            // Publishes the layer being left and the target layer, together with the configured
            // stencilMode.
            WorldShiftStencilRuntimeState.RegisterScan(this, stencilMode, CurrentLayer, targetLayer);
        }
    }
}
