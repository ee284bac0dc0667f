// Stand-in for Unity's Cinemachine package (Cinemachine, Cinemachine.Utility): virtual cameras, the
// brain, the 2D confiner, the framing transposer, extensions and impulses. The brain picks the live
// camera by priority and runs a plain body stage (follow target at the transposer's distance) and the
// extensions each LateUpdate; confiners, blends and impulses keep their values and shake nothing.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Cinemachine
{
    public struct LensSettings
    {
        public float FieldOfView;
        public float OrthographicSize;
        public bool Orthographic { get; set; }
        public float Aspect { get; set; }
        public static LensSettings Default => new LensSettings { FieldOfView = 40f, OrthographicSize = 10f, Aspect = 16f / 9f };
    }

    public struct CameraState
    {
        public LensSettings Lens;
        public Vector3 RawPosition;
        public Quaternion RawOrientation;
        public Vector3 PositionCorrection;
        public Quaternion OrientationCorrection;
        public Vector3 CorrectedPosition => RawPosition + PositionCorrection;
        public Quaternion CorrectedOrientation => RawOrientation * OrientationCorrection;
        public Vector3 FinalPosition => CorrectedPosition;
        public Quaternion FinalOrientation => CorrectedOrientation;
        public static CameraState Default => new CameraState { Lens = LensSettings.Default, RawOrientation = Quaternion.identity, OrientationCorrection = Quaternion.identity };
    }

    [Serializable]
    public struct CinemachineBlendDefinition
    {
        public enum Style { Cut, EaseInOut, EaseIn, EaseOut, HardIn, HardOut, Linear, Custom }
        public Style m_Style;
        public float m_Time;
        public CinemachineBlendDefinition(Style style, float time) { m_Style = style; m_Time = time; }
    }

    public interface ICinemachineCamera
    {
        string Name { get; }
        int Priority { get; set; }
        Transform Follow { get; set; }
        CameraState State { get; }
        bool IsValid { get; }
    }

    public sealed class CinemachineCore
    {
        public enum Stage { Body, Aim, Noise, Finalize }
        public static readonly CinemachineCore Instance = new CinemachineCore();
        internal readonly List<CinemachineVirtualCameraBase> active = new List<CinemachineVirtualCameraBase>();
        internal readonly List<CinemachineBrain> brains = new List<CinemachineBrain>();

        /// <summary>Live: the active camera of a brain.</summary>
        public bool IsLive(ICinemachineCamera vcam)
        {
            // Only each brain's top-priority camera counts as live in this stub; in Cinemachine, a
            // camera that is still blending out of a brain is live too.
            foreach (var b in brains) if (b != null && ReferenceEquals(b.ActiveVirtualCamera, vcam)) return true;
            return false;
        }

        internal CinemachineVirtualCameraBase Highest()
        {
            CinemachineVirtualCameraBase best = null;
            foreach (var c in active)
                if (c != null && c.isActiveAndEnabled && (best == null || c.Priority >= best.Priority)) best = c;
            return best;
        }
    }

    public abstract class CinemachineVirtualCameraBase : MonoBehaviour, ICinemachineCamera
    {
        public int m_Priority = 10;
        public string Name => name;
        public int Priority { get => m_Priority; set => m_Priority = value; }
        public abstract Transform Follow { get; set; }
        public abstract CameraState State { get; }
        public bool IsValid => this != null;
        public bool PreviousStateIsValid { get; set; }
        internal readonly List<CinemachineExtension> extensions = new List<CinemachineExtension>();

        protected virtual void OnEnable()
        {
            var list = CinemachineCore.Instance.active;
            list.Remove(this);
            list.Add(this); // the most recently enabled wins a tie of priority
        }

        protected virtual void OnDisable() => CinemachineCore.Instance.active.Remove(this);

        public virtual void OnTargetObjectWarped(Transform target, Vector3 positionDelta) { }
        public virtual void ForceCameraPosition(Vector3 pos, Quaternion rot) { }
        public abstract void InternalUpdateCameraState(Vector3 worldUp, float deltaTime);

        internal void InvokePostPipelineStageCallback(CinemachineCore.Stage stage, ref CameraState state, float deltaTime)
        {
            foreach (var e in extensions.ToArray())
                if (e != null && e.enabled) e.InvokePostPipelineStageCallback(this, stage, ref state, deltaTime);
        }
    }

    public abstract class CinemachineComponentBase : MonoBehaviour
    {
        public CinemachineVirtualCameraBase VirtualCamera => GetComponentInParent<CinemachineVirtualCameraBase>();
        public Transform FollowTarget => VirtualCamera != null ? VirtualCamera.Follow : null;
        public abstract CinemachineCore.Stage Stage { get; }
        public abstract void MutateCameraState(ref CameraState curState, float deltaTime);
        public virtual void OnTargetObjectWarped(Transform target, Vector3 positionDelta) { }
        public virtual void ForceCameraPosition(Vector3 pos, Quaternion rot) { }
    }

    public class CinemachineFramingTransposer : CinemachineComponentBase
    {
        public Vector3 m_TrackedObjectOffset;
        public float m_CameraDistance = 10f;
        public float m_DeadZoneHeight;
        public override CinemachineCore.Stage Stage => CinemachineCore.Stage.Body;

        /// <summary>Places the camera at the target plus the offset, the camera distance back along its view.</summary>
        public override void MutateCameraState(ref CameraState curState, float deltaTime)
        {
            // No damping, dead zone or screen position is applied in this stub, so
            // m_DeadZoneHeight changes nothing; Cinemachine's framing transposer lets the target
            // move inside its dead zone and damps the camera's move.
            var follow = FollowTarget;
            if (follow == null) return;
            Vector3 target = follow.position + m_TrackedObjectOffset;
            curState.RawPosition = target - curState.RawOrientation * Vector3.forward * m_CameraDistance;
        }
    }

    public class CinemachineVirtualCamera : CinemachineVirtualCameraBase
    {
        public Transform m_Follow;
        public LensSettings m_Lens = LensSettings.Default;
        private CameraState state = CameraState.Default;
        private readonly List<CinemachineComponentBase> pipeline = new List<CinemachineComponentBase>();

        public override Transform Follow { get => m_Follow; set => m_Follow = value; }
        public override CameraState State => state;

        /// <summary>The pipeline's components live on a hidden child, as in Cinemachine 2.</summary>
        public T GetCinemachineComponent<T>() where T : CinemachineComponentBase
        {
            foreach (var c in pipeline) if (c is T t && t != null) return t;
            var found = GetComponentInChildren<T>(true);
            if (found != null) pipeline.Add(found);
            return found;
        }

        public T AddCinemachineComponent<T>() where T : CinemachineComponentBase
        {
            // An existing component of the same type is returned as it is, and other components of
            // its stage stay in this stub; Cinemachine's AddCinemachineComponent first removes the
            // existing components of the new component's stage.
            var existing = GetCinemachineComponent<T>();
            if (existing != null) return existing;
            var holder = transform.Find("cm");
            if (holder == null)
            {
                holder = new GameObject("cm").transform;
                holder.SetParent(transform, false);
            }
            var c = holder.gameObject.AddComponent<T>();
            pipeline.Add(c);
            return c;
        }

        public override void OnTargetObjectWarped(Transform target, Vector3 positionDelta)
        {
            if (target == Follow)
            {
                state.RawPosition += positionDelta;
                transform.position += positionDelta;
            }
            foreach (var c in pipeline) if (c != null) c.OnTargetObjectWarped(target, positionDelta);
        }

        public override void ForceCameraPosition(Vector3 pos, Quaternion rot)
        {
            transform.position = pos;
            transform.rotation = rot;
            state.RawPosition = pos;
            state.RawOrientation = rot;
            state.PositionCorrection = Vector3.zero;
            foreach (var c in pipeline) if (c != null) c.ForceCameraPosition(pos, rot);
        }

        public override void InternalUpdateCameraState(Vector3 worldUp, float deltaTime)
        {
            var s = CameraState.Default;
            s.Lens = m_Lens;
            s.RawPosition = transform.position;
            s.RawOrientation = transform.rotation;
            foreach (CinemachineCore.Stage stage in Enum.GetValues(typeof(CinemachineCore.Stage)))
            {
                foreach (var c in pipeline) if (c != null && c.enabled && c.Stage == stage) c.MutateCameraState(ref s, deltaTime);
                InvokePostPipelineStageCallback(stage, ref s, deltaTime);
            }
            state = s;
            transform.position = s.RawPosition;
            PreviousStateIsValid = true;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            foreach (var c in GetComponentsInChildren<CinemachineComponentBase>(true)) if (!pipeline.Contains(c)) pipeline.Add(c);
        }
    }

    public abstract class CinemachineExtension : MonoBehaviour
    {
        public CinemachineVirtualCameraBase VirtualCamera => GetComponent<CinemachineVirtualCameraBase>();

        protected virtual void Awake() => ConnectToVcam(true);
        protected virtual void OnDestroy() => ConnectToVcam(false);
        protected virtual void OnEnable() { }

        protected virtual void ConnectToVcam(bool connect)
        {
            var vcam = VirtualCamera;
            if (vcam == null) return;
            vcam.extensions.Remove(this);
            if (connect) vcam.extensions.Add(this);
        }

        public virtual float GetMaxDampTime() => 0f;
        public virtual void OnTargetObjectWarped(Transform target, Vector3 positionDelta) { }
        internal void InvokePostPipelineStageCallback(CinemachineVirtualCameraBase vcam, CinemachineCore.Stage stage, ref CameraState state, float deltaTime) =>
            PostPipelineStageCallback(vcam, stage, ref state, deltaTime);
        protected abstract void PostPipelineStageCallback(CinemachineVirtualCameraBase vcam, CinemachineCore.Stage stage, ref CameraState state, float deltaTime);
    }

    /// <summary>
    /// After the Body stage, moves the view inside the bounding shape's bounds (centred on an axis where
    /// the view is larger); the view's half height is the orthographic size, or for a perspective lens
    /// what the field of view covers at z = 0. The damping is kept, not applied.
    /// </summary>
    public class CinemachineConfiner2D : CinemachineExtension
    {
        public Collider2D m_BoundingShape2D;
        public float m_Damping = 0.5f;

        protected override void PostPipelineStageCallback(CinemachineVirtualCameraBase vcam, CinemachineCore.Stage stage, ref CameraState state, float deltaTime)
        {
            if (stage != CinemachineCore.Stage.Body || m_BoundingShape2D == null) return;
            // Only the collider's axis-aligned bounds confine the view in this stub; Cinemachine's
            // 2D confiner uses the shape's polygon, so a non-rectangular shape confines more
            // loosely here.
            Bounds bounds = m_BoundingShape2D.bounds;
            Vector3 position = state.CorrectedPosition;
            float halfHeight = state.Lens.Orthographic ? state.Lens.OrthographicSize
                : Mathf.Abs(position.z) * Mathf.Tan(state.Lens.FieldOfView * 0.5f * Mathf.Deg2Rad);
            float halfWidth = halfHeight * state.Lens.Aspect;
            float x = bounds.size.x <= halfWidth * 2f ? bounds.center.x : Mathf.Clamp(position.x, bounds.min.x + halfWidth, bounds.max.x - halfWidth);
            float y = bounds.size.y <= halfHeight * 2f ? bounds.center.y : Mathf.Clamp(position.y, bounds.min.y + halfHeight, bounds.max.y - halfHeight);
            state.PositionCorrection += new Vector3(x - position.x, y - position.y, 0f);
        }
    }

    /// <summary>
    /// Drives the output camera from the live virtual camera, after the frame's updates. When another
    /// camera goes live, the output blends from where it stood to the new camera over m_DefaultBlend's
    /// time (Linear, else ease in-out); a Cut or zero time switches at once.
    /// </summary>
    public class CinemachineBrain : MonoBehaviour
    {
        public CinemachineBlendDefinition m_DefaultBlend = new CinemachineBlendDefinition(CinemachineBlendDefinition.Style.EaseInOut, 2f);
        public bool m_IgnoreTimeScale;
        public Camera OutputCamera => GetComponent<Camera>();
        public ICinemachineCamera ActiveVirtualCamera => CinemachineCore.Instance.Highest();
        public bool IsBlending => blendElapsed < blendDuration;

        private ICinemachineCamera live;
        private Vector3 blendFromPosition;
        private Quaternion blendFromRotation;
        private float blendElapsed, blendDuration;

        private void OnEnable() { if (!CinemachineCore.Instance.brains.Contains(this)) CinemachineCore.Instance.brains.Add(this); }
        private void OnDisable() => CinemachineCore.Instance.brains.Remove(this);

        private void LateUpdate()
        {
            var vcam = CinemachineCore.Instance.Highest();
            if (vcam == null) return;
            float deltaTime = m_IgnoreTimeScale ? Time.unscaledDeltaTime : Time.deltaTime;
            vcam.InternalUpdateCameraState(Vector3.up, deltaTime);
            if (!ReferenceEquals(vcam, live))
            {
                bool blend = live != null && m_DefaultBlend.m_Style != CinemachineBlendDefinition.Style.Cut && m_DefaultBlend.m_Time > 0f;
                // In this stub the blend starts from the output camera's pose at the switch and
                // holds that pose; Cinemachine blends between the outgoing and incoming cameras'
                // current states, so it follows an outgoing camera that keeps moving.
                blendFromPosition = transform.position;
                blendFromRotation = transform.rotation;
                blendElapsed = 0f;
                blendDuration = blend ? m_DefaultBlend.m_Time : 0f;
                live = vcam;
            }
            else if (IsBlending)
                blendElapsed += deltaTime;
            var s = vcam.State;
            float t = IsBlending ? blendElapsed / blendDuration : 1f;
            // In this stub every style but Linear, including EaseIn, HardIn, HardOut and Custom,
            // uses this one ease in-out curve, whereas Cinemachine gives each style its own curve.
            if (m_DefaultBlend.m_Style != CinemachineBlendDefinition.Style.Linear) t = t * t * (3f - 2f * t);
            // Only position and rotation are written in this stub; Cinemachine's brain also pushes
            // the lens, such as field of view and orthographic size, onto the output camera.
            transform.position = Vector3.Lerp(blendFromPosition, s.FinalPosition, t);
            transform.rotation = Quaternion.Slerp(blendFromRotation, s.FinalOrientation, t);
        }
    }

    public interface ISignalSource6D
    {
        float SignalDuration { get; }
        void GetSignal(float timeSinceSignalStart, out Vector3 pos, out Quaternion rot);
    }

    public abstract class SignalSourceAsset : ScriptableObject, ISignalSource6D
    {
        public abstract float SignalDuration { get; }
        public abstract void GetSignal(float timeSinceSignalStart, out Vector3 pos, out Quaternion rot);
    }


    public sealed class CinemachineImpulseManager
    {
        public static readonly CinemachineImpulseManager Instance = new CinemachineImpulseManager();
        /// <summary>
        /// Events are only stored and pruned in this stub and nothing reads them back, whereas
        /// Cinemachine's manager sums the active events into the impulse that a listener applies to
        /// its camera.
        /// </summary>
        private readonly List<ImpulseEvent> events = new List<ImpulseEvent>();
        public bool IgnoreTimeScale { get; set; }
        public float CurrentTime => IgnoreTimeScale ? Time.realtimeSinceStartup : Time.time;

        [Serializable]
        public struct EnvelopeDefinition
        {
            public AnimationCurve m_AttackShape, m_DecayShape;
            public float m_AttackTime, m_SustainTime, m_DecayTime;
            public bool m_ScaleWithImpact, m_HoldForever;
            public static EnvelopeDefinition Default() => new EnvelopeDefinition { m_DecayTime = 0.7f, m_SustainTime = 0.2f, m_ScaleWithImpact = true };
            public float Duration => m_HoldForever ? -1f : m_AttackTime + m_SustainTime + m_DecayTime;

            /// <summary>Ends the sustain at the offset from the start; with forceNoDecay the decay is dropped.</summary>
            public void ChangeStopTime(float offset, bool forceNoDecay)
            {
                if (offset < 0) offset = 0;
                if (offset < m_AttackTime) m_AttackTime = 0;
                m_SustainTime = offset - m_AttackTime;
                if (forceNoDecay) m_DecayTime = 0;
            }
        }

        public enum DirectionMode { Fixed, RotateTowardSource }
        public enum DissipationMode { LinearDecay, SoftDecay, ExponentialDecay }

        public class ImpulseEvent
        {
            public float m_StartTime;
            public EnvelopeDefinition m_Envelope;
            public ISignalSource6D m_SignalSource;
            public Vector3 m_Position;
            public float m_Radius;
            public DirectionMode m_DirectionMode;
            public int m_Channel;
            public DissipationMode m_DissipationMode;
            public float m_DissipationDistance;
            public float m_CustomDissipation;
            public float m_PropagationSpeed;

            /// <summary>Done once its envelope has run out, counted from when it reached the farthest listener.</summary>
            public bool Expired
            {
                get
                {
                    float d = m_Envelope.Duration;
                    float maxDistance = m_Radius + m_DissipationDistance;
                    float time = Instance.CurrentTime - maxDistance / Mathf.Max(1f, m_PropagationSpeed);
                    return d > 0 && m_StartTime + d <= time;
                }
            }

            public void Cancel(float time, bool forceNoDecay)
            {
                m_Envelope.m_HoldForever = false;
                m_Envelope.ChangeStopTime(time - m_StartTime, forceNoDecay);
            }

            public void Clear()
            {
                m_Envelope = default; m_StartTime = 0; m_SignalSource = null; m_Position = Vector3.zero; m_Channel = 0;
                m_Radius = 0; m_DissipationDistance = 100; m_DissipationMode = DissipationMode.ExponentialDecay; m_CustomDissipation = -1; m_PropagationSpeed = 343;
            }

            internal ImpulseEvent() { }
        }

        public ImpulseEvent NewImpulseEvent()
        {
            events.RemoveAll(e => e.Expired);
            var e = new ImpulseEvent();
            e.Clear();
            return e;
        }

        public void AddImpulseEvent(ImpulseEvent e) { if (e != null && !events.Contains(e)) events.Add(e); }
        public void Clear() => events.Clear();
    }

    [Serializable]
    public class CinemachineImpulseDefinition
    {
        public int m_ImpulseChannel = 1;
        public SignalSourceAsset m_RawSignal;
        public float m_AmplitudeGain = 1f;
        public float m_FrequencyGain = 1f;
        public CinemachineImpulseManager.EnvelopeDefinition m_TimeEnvelope = CinemachineImpulseManager.EnvelopeDefinition.Default();
        public float m_ImpactRadius = 100f;
        public CinemachineImpulseManager.DirectionMode m_DirectionMode;
        public CinemachineImpulseManager.DissipationMode m_DissipationMode = CinemachineImpulseManager.DissipationMode.ExponentialDecay;
        public float m_DissipationDistance = 1000f;
        public float m_PropagationSpeed = 343f;

        /// <summary>Makes the event from this definition and hands it to the manager; nothing shakes here.</summary>
        public CinemachineImpulseManager.ImpulseEvent CreateAndReturnEvent(Vector3 position, Vector3 velocity)
        {
            if (m_RawSignal == null || Mathf.Abs(m_TimeEnvelope.Duration) < Mathf.Epsilon) return null;
            var e = CinemachineImpulseManager.Instance.NewImpulseEvent();
            e.m_Envelope = m_TimeEnvelope;
            if (m_TimeEnvelope.m_ScaleWithImpact) e.m_Envelope.m_DecayTime *= Mathf.Sqrt(velocity.magnitude);
            // The raw asset is stored as it is in this stub; Cinemachine wraps it so that
            // m_AmplitudeGain and the velocity scale the shake and m_FrequencyGain speeds it up.
            // Here those gains and the velocity's direction have no effect.
            e.m_SignalSource = m_RawSignal;
            e.m_StartTime = CinemachineImpulseManager.Instance.CurrentTime;
            e.m_Position = position;
            e.m_Radius = m_ImpactRadius;
            e.m_Channel = m_ImpulseChannel;
            e.m_DirectionMode = m_DirectionMode;
            e.m_DissipationMode = m_DissipationMode;
            e.m_DissipationDistance = m_DissipationDistance;
            e.m_PropagationSpeed = m_PropagationSpeed;
            CinemachineImpulseManager.Instance.AddImpulseEvent(e);
            return e;
        }

    }

    public class CinemachineImpulseSource : MonoBehaviour
    {
        /// <summary>
        /// This stub source has no GenerateImpulse methods, unlike Cinemachine's, so events come
        /// only from the definition's CreateAndReturnEvent.
        /// </summary>
        public CinemachineImpulseDefinition m_ImpulseDefinition = new CinemachineImpulseDefinition();
    }

}

namespace Cinemachine.Utility
{
    /// <summary>Exponential damping: the part of a value that decays within deltaTime, 99% gone after dampTime.</summary>
    public static class Damper
    {
        private const float Epsilon = 0.0001f;
        private const float LogNegligibleResidual = -4.605170186f; // ln(0.01)

        public static float Damp(float initial, float dampTime, float deltaTime)
        {
            if (dampTime < Epsilon || Mathf.Abs(initial) < Epsilon) return initial;
            if (deltaTime < Epsilon) return 0f;
            float k = -LogNegligibleResidual / dampTime;
            return initial * (1f - Mathf.Exp(-k * deltaTime));
        }

        public static Vector3 Damp(Vector3 initial, float dampTime, float deltaTime) =>
            new Vector3(Damp(initial.x, dampTime, deltaTime), Damp(initial.y, dampTime, deltaTime), Damp(initial.z, dampTime, deltaTime));

        public static Vector3 Damp(Vector3 initial, Vector3 dampTime, float deltaTime) =>
            new Vector3(Damp(initial.x, dampTime.x, deltaTime), Damp(initial.y, dampTime.y, deltaTime), Damp(initial.z, dampTime.z, deltaTime));
    }
}
