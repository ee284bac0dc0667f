/*
 * Runs three Cinemachine virtual cameras. The main one follows the player. The sub one is cloned
 * from main in Awake and can follow any target. The static one is parked on a boundary's centre
 * through a helper target transform. Each Enable method leaves exactly one of the three enabled
 * and sets the brain's default blend, which is a cut when the duration is 0. Boundaries go through
 * ConfigureGameplayBoundary, which chooses between CinemachineConfiner2D and the
 * StableRectCameraConfiner fallback. Teleports notify every camera and can start a pan from the
 * last visible pose. Zooms tween the active camera's distance. Every camera reference is filled in
 * Awake, so Awake must run before any other call.
 */
using DG.Tweening;
using System;
using Cinemachine;
using UnityEngine;
using UnityEngine.Rendering;

namespace DALROVO
{
    /// <summary>
    /// Immutable position and rotation pair that ResolveTeleportPanStartPose returns as the pose a
    /// teleport pan starts from.
    /// </summary>
    public readonly struct TeleportCameraPose
    {
        public TeleportCameraPose(Vector3 position, Quaternion rotation)
        {
            Position = position;
            Rotation = rotation;
        }

        public Vector3 Position { get; }
        public Quaternion Rotation { get; }
    }

    /// <summary>
    /// Per-boundary camera options. A CameraDistance of 0 means defaultDistance, and an
    /// EnterDuration of 0 makes the blend a cut.
    /// </summary>
    [System.Serializable]
    public struct BoundrySettings
    {
        [SerializeField]
        public Boundary Boundary;

        [field: SerializeField]
        public bool NoDeadZoneHeight { get; private set; }

        [field: SerializeField]
        public bool SetAsConfinerOnEnter { get; private set; }

        [field: SerializeField]
        public bool SetAsMainConfiner { get; private set; }

        [field: SerializeField]
        public bool SetTarget { get; private set; }

        [field: SerializeField]
        public float EnterDuration { get; private set; }

        [field: SerializeField]
        public float ExitDuration { get; private set; }

        [field: SerializeField]
        public float CameraDistance { get; private set; }
    }

    public class CameraManager : PersistentSingleton<CameraManager>
    {
        [SerializeField]
        private UnityEngine.Camera uiCamera;

        /// <summary>
        /// Static so the static helpers below can reach these references. They are assigned in
        /// Awake, and every other method assumes Awake has already run.
        /// </summary>
        private static CinemachineVirtualCamera mainVirtualCamera;
        private static CinemachineVirtualCamera subVirtualCamera;
        private static CinemachineVirtualCamera staticVirtualCamera;
        private static CinemachineBrain brain;
        private static CinemachineConfiner2D mainConfiner2D;
        private static CinemachineConfiner2D subConfiner2D;
        private static CinemachineConfiner2D staticConfiner2D;
        private static StableRectCameraConfiner mainStableRectConfiner;
        private static StableRectCameraConfiner subStableRectConfiner;
        private static StableRectCameraConfiner staticStableRectConfiner;
        private static CinemachineFramingTransposer subTransposer;
        private static CinemachineFramingTransposer mainTransposer;
        private static CinemachineFramingTransposer staticTransposer;
        private static Transform staticTarget;
        public UnityEngine.Camera UICamera => uiCamera;
        [field: SerializeField]
        public UnityEngine.Camera MainCamera { get; private set; }

        /// <summary>
        /// Used whenever a caller passes a distance or CameraDistance of 0.
        /// </summary>
        [SerializeField]
        private float defaultDistance = 45f;
        [SerializeField]
        private float defaultDeadZoneHeight = 0.1f;
        /// <summary>
        /// Pan length used when NotifyTargetWarpedSmoothCatchUp gets a negative duration, which is
        /// its default.
        /// </summary>
        [SerializeField]
        private float teleportCatchUpDuration = 0.3f;

        /// <summary>
        /// Checks the cameras in the order sub, static, main. The result is null when the chosen
        /// confiner's bounding shape is not a PolygonCollider2D.
        /// </summary>
        public PolygonCollider2D ActiveGameplayBoundary
        {
            get
            {
                var confiner = mainConfiner2D;
                if (subVirtualCamera && subVirtualCamera.enabled)
                {
                    confiner = subConfiner2D;
                }
                else if (staticVirtualCamera && staticVirtualCamera.enabled)
                {
                    confiner = staticConfiner2D;
                }

                return confiner ? confiner.m_BoundingShape2D as PolygonCollider2D : null;
            }
        }

        protected override void Awake()
        {
            base.Awake();
            transform.position = Vector3.zero;
            brain = GetComponentInChildren<CinemachineBrain>();
            mainVirtualCamera = GetComponentInChildren<CinemachineVirtualCamera>();
            // The static camera is taken as the second child virtual camera. This runs before the
            // sub camera is cloned, so the clone cannot shift that index.
            staticVirtualCamera = GetComponentsInChildren<CinemachineVirtualCamera>()[1];
            // The clone carries main's components, which is why its transposer and confiner can be
            // fetched right after.
            subVirtualCamera = Instantiate(mainVirtualCamera, transform);
            subTransposer = subVirtualCamera.GetCinemachineComponent<CinemachineFramingTransposer>();
            mainTransposer = mainVirtualCamera.GetCinemachineComponent<CinemachineFramingTransposer>();
            staticTransposer = staticVirtualCamera.GetCinemachineComponent<CinemachineFramingTransposer>();
            mainConfiner2D = mainVirtualCamera.GetComponent<CinemachineConfiner2D>();
            subConfiner2D = subVirtualCamera.GetComponent<CinemachineConfiner2D>();
            staticConfiner2D = staticVirtualCamera.GetComponent<CinemachineConfiner2D>();
            mainStableRectConfiner = GetOrAddStableRectConfiner(mainVirtualCamera);
            subStableRectConfiner = GetOrAddStableRectConfiner(subVirtualCamera);
            staticStableRectConfiner = GetOrAddStableRectConfiner(staticVirtualCamera);
            // Follow target for the static camera. It is moved to a boundary centre each time the
            // static camera is enabled.
            staticTarget = new GameObject("target").transform;
            staticTarget.SetParent(Instance.transform);
            staticTarget.transform.position = mainVirtualCamera.transform.position;

            mainVirtualCamera.enabled = true;
            subVirtualCamera.enabled = false;
            staticVirtualCamera.enabled = false;
            // Only main gets its distance here; sub and static get theirs when they are enabled.
            mainTransposer.m_CameraDistance = defaultDistance;
            
        }

        /// <summary>
        /// Clear leaves the fallback confiner inactive until ConfigureGameplayBoundary decides it
        /// is needed.
        /// </summary>
        private static StableRectCameraConfiner GetOrAddStableRectConfiner(
            CinemachineVirtualCamera virtualCamera)
        {
            var confiner = virtualCamera.GetComponent<StableRectCameraConfiner>();
            if (!confiner)
            {
                confiner = virtualCamera.gameObject.AddComponent<StableRectCameraConfiner>();
            }

            confiner.Clear();
            return confiner;
        }

        public void SetUICanvas(Canvas canvas)
        {
            canvas.renderMode = RenderMode.ScreenSpaceCamera;
            canvas.worldCamera = uiCamera;
        }

        /// <summary>
        /// The static camera is left alone because it always follows staticTarget.
        /// </summary>
        public void BindPlayer(Player player)
        {
            if (player == null)
            {
                Debug.LogError("[CameraManager] Cannot bind cameras because Player is null.");
                return;
            }

            var playerTarget = player.transform;
            if (mainVirtualCamera)
            {
                mainVirtualCamera.Follow = playerTarget;
            }

            if (subVirtualCamera)
            {
                subVirtualCamera.Follow = playerTarget;
            }
        }

        /// <summary>
        /// With SetTarget and a target, the sub camera follows that target. Otherwise the static
        /// camera is centred on the boundary. For example, a CameraDistance of 0 with the default
        /// gives a distance of 45.
        /// </summary>
        public void EnableSubCamera(Collider2D boundary, BoundrySettings settings, Transform target)
        {
            subVirtualCamera.Follow = Player.Instance.transform;
            brain.m_DefaultBlend.m_Time = settings.EnterDuration;
            brain.m_DefaultBlend.m_Style = settings.EnterDuration > 0f ? CinemachineBlendDefinition.Style.EaseInOut : CinemachineBlendDefinition.Style.Cut;
            var distance = settings.CameraDistance == 0 ? defaultDistance : settings.CameraDistance;
            if (settings.SetTarget && target != null)
            {
                // Must be read before the camera is enabled, because once enabled
                // ShouldSeedCameraForActivation always returns false.
                var seedCameraFromVisibleOutput = ShouldSeedCameraForActivation(subVirtualCamera);
                staticVirtualCamera.enabled = false;
                subTransposer.m_CameraDistance = distance;
                ConfigureGameplayBoundary(
                    subVirtualCamera,
                    subTransposer,
                    subConfiner2D,
                    subStableRectConfiner,
                    boundary);
                subVirtualCamera.Follow = target;
                subVirtualCamera.enabled = true;

                // Seeding starts the newly enabled camera from what is on screen, so the blend
                // does not begin at a stale pose.
                if (seedCameraFromVisibleOutput)
                {
                    SeedCameraFromVisibleOutput(subVirtualCamera);
                }
            }
            else
            {
                subVirtualCamera.enabled = false;
                staticTransposer.m_CameraDistance = distance;
                ConfigureGameplayBoundary(
                    staticVirtualCamera,
                    staticTransposer,
                    staticConfiner2D,
                    staticStableRectConfiner,
                    boundary);
                var center = GetBoundsCenter(boundary);
                // Keeps staticTarget's z so the camera's depth does not change, only its x and y.
                var cameraPosition = new Vector3(center.x, center.y, staticTarget.transform.position.z);
                staticVirtualCamera.transform.position = cameraPosition;
                staticTarget.transform.position = cameraPosition;
                staticVirtualCamera.Follow = staticTarget;
                staticVirtualCamera.enabled = true;
            }

            mainVirtualCamera.enabled = false;
        }

        public void EnableMainCamera(Collider2D boundary, BoundrySettings settings)
        {
            // EnterDuration becomes the blend time, and NoDeadZoneHeight picks the dead zone.
            EnableMainCamera(settings.EnterDuration, boundary, settings.CameraDistance, settings.NoDeadZoneHeight);
        }

        /// <summary>
        /// A null boundary skips the confiner setup, and GetBoundsCenter then logs an error and
        /// centres the camera on the origin.
        /// </summary>
        public void EnableMenuCamera(float resetDuration = 0f, Collider2D boundary = null, float distance = 0f)
        {
            var overrideDistance = distance == 0f ? defaultDistance : distance;
            staticTransposer.m_CameraDistance = overrideDistance;
            ConfigureGameplayBoundary(
                staticVirtualCamera,
                staticTransposer,
                staticConfiner2D,
                staticStableRectConfiner,
                boundary);
            var center = GetBoundsCenter(boundary);
            var cameraPosition = new Vector3(center.x, center.y, staticTarget.transform.position.z);
            staticVirtualCamera.transform.position = cameraPosition;
            staticTarget.transform.position = cameraPosition;
            staticVirtualCamera.Follow = staticTarget;
            staticVirtualCamera.enabled = true;
            mainVirtualCamera.enabled = false;
            subVirtualCamera.enabled = false;
            brain.m_DefaultBlend.m_Time = resetDuration;
            brain.m_DefaultBlend.m_Style = resetDuration > 0f ? CinemachineBlendDefinition.Style.EaseInOut : CinemachineBlendDefinition.Style.Cut;
        }

        /// <summary>
        /// With no boundary, main keeps the distance and confiner it had from its previous
        /// activation.
        /// </summary>
        public void EnableMainCamera(float resetDuration = 0.5f, Collider2D boundary = null, float distance = 0f, bool noDeadZoneHeight = false)
        {
            mainVirtualCamera.Follow = PersistentSingleton<Player>.Instance.transform;
            // Read before enabling, for the same reason as in EnableSubCamera.
            var seedCameraFromVisibleOutput = ShouldSeedCameraForActivation(mainVirtualCamera);
            mainVirtualCamera.enabled = true;
            subVirtualCamera.enabled = false;
            staticVirtualCamera.enabled = false;
            
            if (boundary)
            {
                mainTransposer.m_CameraDistance = distance == 0 ? defaultDistance : distance;
                ConfigureGameplayBoundary(
                    mainVirtualCamera,
                    mainTransposer,
                    mainConfiner2D,
                    mainStableRectConfiner,
                    boundary);
            }

            if (seedCameraFromVisibleOutput)
            {
                SeedCameraFromVisibleOutput(mainVirtualCamera);
            }

            brain.m_DefaultBlend.m_Time = resetDuration;
            brain.m_DefaultBlend.m_Style = resetDuration > 0f ? CinemachineBlendDefinition.Style.EaseInOut : CinemachineBlendDefinition.Style.Cut;
            // 2 is the top of the framing transposer's dead zone range, so vertical target
            // movement stops pushing the camera; otherwise the default of 0.1 is used.
            mainTransposer.m_DeadZoneHeight = noDeadZoneHeight ? 2f : defaultDeadZoneHeight;
        }

        /// <summary>
        /// Callers set transposer.m_CameraDistance before calling this, because halfHeight is
        /// derived from that distance. If any argument is missing, nothing changes. The bounding
        /// shape is assigned in both branches, but only one of the two confiners is left active.
        /// </summary>
        private void ConfigureGameplayBoundary(
            CinemachineVirtualCamera virtualCamera,
            CinemachineFramingTransposer transposer,
            CinemachineConfiner2D confiner,
            StableRectCameraConfiner stableRectConfiner,
            Collider2D boundary)
        {
            if (!boundary || !virtualCamera || !transposer || !confiner || !stableRectConfiner)
            {
                return;
            }

            confiner.m_BoundingShape2D = boundary;
            // Uses the main camera's aspect when it is positive; otherwise it uses the lens
            // aspect.
            var aspect = MainCamera && MainCamera.aspect > 0f
                ? MainCamera.aspect
                : virtualCamera.m_Lens.Aspect;
            var halfHeight = StableRectCameraConfiner.CalculateHalfFrustumHeight(
                virtualCamera.m_Lens,
                transposer.m_CameraDistance);
            var polygon = boundary as PolygonCollider2D;
            if (StableRectCameraConfiner.RequiresStableFallback(polygon, halfHeight, aspect))
            {
                // The fallback gets the Confiner2D damping, so it behaves alike, and the
                // Confiner2D is disabled so the two do not both clamp.
                stableRectConfiner.Configure(polygon, confiner.m_Damping);
                confiner.enabled = false;
                return;
            }

            stableRectConfiner.Clear();
            confiner.enabled = true;
        }

        /// <summary>
        /// True only for a camera that is disabled and not live, for example not still blending
        /// out, so a camera already on screen is never snapped.
        /// </summary>
        private static bool ShouldSeedCameraForActivation(CinemachineVirtualCamera virtualCamera)
        {
            return virtualCamera
                && !virtualCamera.enabled
                && !CinemachineCore.Instance.IsLive(virtualCamera);
        }

        private static void SeedCameraFromVisibleOutput(CinemachineVirtualCamera virtualCamera)
        {
            var outputCamera = brain ? brain.OutputCamera : null;
            if (!virtualCamera || !outputCamera)
            {
                return;
            }

            virtualCamera.ForceCameraPosition(
                outputCamera.transform.position,
                outputCamera.transform.rotation);
            // Clearing the previous state keeps damping from easing in from the camera's old
            // position.
            virtualCamera.PreviousStateIsValid = false;
        }

        /// <summary>
        /// Centre of the collider's world bounding box; a null collider gives the origin plus an
        /// error log.
        /// </summary>
        private static Vector2 GetBoundsCenter(Collider2D boundary)
        {
            if (boundary != null)
            {
                return boundary.bounds.center;
            }
            else
            {
                Debug.LogError("Boundary collider is null.");
                return Vector2.zero;
            }
        }
        /// <summary>
        /// Tells all three cameras about the jump, so whichever one is or becomes live does not
        /// damp across it.
        /// </summary>
        public void NotifyTargetWarped(Transform target, Vector3 delta)
        {
            if (target == null)
            {
                return;
            }
            if (mainVirtualCamera != null)
            {
                mainVirtualCamera.OnTargetObjectWarped(target, delta);
            }
            if (subVirtualCamera != null)
            {
                subVirtualCamera.OnTargetObjectWarped(target, delta);
            }
            if (staticVirtualCamera != null)
            {
                staticVirtualCamera.OnTargetObjectWarped(target, delta);
            }
        }

        /// <summary>
        /// While the brain is blending there is no single live camera to pan, so this falls back to
        /// a plain warp.
        /// </summary>
        public void NotifyTargetWarpedSmoothCatchUp(Transform target, Vector3 delta, float duration = -1f)
        {
            if (target == null)
            {
                return;
            }

            if (brain != null && brain.IsBlending)
            {
                NotifyTargetWarped(target, delta);
                return;
            }

            var liveVcam = LiveVirtualCamera;
            var isLive = liveVcam != null && liveVcam.Follow == target;
            var outputCamera = brain != null && brain.OutputCamera != null ? brain.OutputCamera : MainCamera;
            // The start pose is captured before the warp notification, so the pan starts from
            // where the camera was before the jump.
            var startPose = ResolveTeleportPanStartPose(
                isLive,
                outputCamera,
                liveVcam != null ? liveVcam.State.RawPosition : Vector3.zero,
                liveVcam != null ? liveVcam.State.RawOrientation : Quaternion.identity);

            NotifyTargetWarped(target, delta);

            // Only the live camera that follows this target is panned; others just get the warp.
            if (!isLive)
            {
                return;
            }

            // A negative duration, the default -1, falls back to teleportCatchUpDuration, which is
            // 0.3 by default.
            var extension = GetOrAddPanExtension(liveVcam);
            extension?.BeginPan(
                startPose.Position,
                startPose.Rotation,
                duration >= 0f ? duration : teleportCatchUpDuration);
        }

        /// <summary>
        /// When shouldPan is false the pose goes unused, so an identity pose is returned. Otherwise
        /// the output camera's transform is preferred, and the virtual camera's raw state is used
        /// when there is no output camera.
        /// </summary>
        public static TeleportCameraPose ResolveTeleportPanStartPose(
            bool shouldPan,
            UnityEngine.Camera outputCamera,
            Vector3 fallbackPosition,
            Quaternion fallbackRotation)
        {
            if (!shouldPan)
            {
                return new TeleportCameraPose(Vector3.zero, Quaternion.identity);
            }

            if (outputCamera != null)
            {
                return new TeleportCameraPose(
                    outputCamera.transform.position,
                    outputCamera.transform.rotation);
            }

            return new TeleportCameraPose(fallbackPosition, fallbackRotation);
        }

        /// <summary>
        /// Prefers the brain's active camera when no blend is running. Otherwise it falls back to
        /// sub, static, then main, in the same order as ActiveTransposer.
        /// </summary>
        private CinemachineVirtualCamera LiveVirtualCamera
        {
            get
            {
                if (brain != null && !brain.IsBlending
                    && brain.ActiveVirtualCamera is CinemachineVirtualCamera liveVcam)
                {
                    return liveVcam;
                }

                if (subVirtualCamera && subVirtualCamera.enabled)
                {
                    return subVirtualCamera;
                }

                if (staticVirtualCamera && staticVirtualCamera.enabled)
                {
                    return staticVirtualCamera;
                }

                return mainVirtualCamera;
            }
        }

        /// <summary>
        /// Returns null for a null camera, which is why the caller uses ?. here.
        /// </summary>
        private static TeleportCameraPanExtension GetOrAddPanExtension(
            CinemachineVirtualCamera vcam)
        {
            if (vcam == null)
            {
                return null;
            }

            var extension = vcam.GetComponent<TeleportCameraPanExtension>();
            if (extension == null)
            {
                extension = vcam.gameObject.AddComponent<TeleportCameraPanExtension>();
            }

            return extension;
        }

        private CinemachineFramingTransposer ActiveTransposer
        {
            get
            {
                if (subVirtualCamera && subVirtualCamera.enabled)
                {
                    return subTransposer;
                }
                if (staticVirtualCamera && staticVirtualCamera.enabled)
                {
                    return staticTransposer;
                }
                return mainTransposer;
            }
        }

        /// <summary>
        /// Holds at most one zoom; a new zoom or a reset kills the running one.
        /// </summary>
        private Tween zoomTween;

        /// <summary>
        /// The transposer is captured at call time, so a camera switch during the tween keeps
        /// zooming the old one.
        /// </summary>
        public void ZoomActiveCamera(float targetDistance, float duration = 1f, Ease ease = Ease.InOutSine)
        {
            var transposer = ActiveTransposer;
            if (transposer == null)
            {
                return;
            }

            zoomTween?.Kill();
            zoomTween = DOTween.To(
                    () => transposer.m_CameraDistance,
                    x => transposer.m_CameraDistance = x,
                    targetDistance,
                    duration)
                .SetEase(ease)
                .SetUpdate(true);
        }

        public void DeathZoom()
        {
            ZoomActiveCamera(ConfigInitSingleton<EffectsConfig>.Current.DeathZoomDistance, ConfigInitSingleton<EffectsConfig>.Current.DeathZoomDuration);
        }

        /// <summary>
        /// Only the main camera returns to defaultDistance; the sub and static distances stay as
        /// last set.
        /// </summary>
        public void ResetMainCameraZoom()
        {
            zoomTween?.Kill();
            zoomTween = null;
            if (mainTransposer != null)
            {
                mainTransposer.m_CameraDistance = defaultDistance;
            }
        }
    }
}
