/*
 * Records a weapon's attack as timed frames and freezes it, together with the attack's hitboxes,
 * damage and projectile spawns, into a read-only snapshot for later replay. The recorder's Begin
 * resets its state and takes a first frame. Sample then adds frames until MaxDuration is reached.
 * MarkActionEvent and MarkActionEnd open and close an action window along the way, and Complete
 * finalises the sequence. The builder gathers the recorder's sequence and window plus hit and
 * projectile data, and its Build reads the weapon's current pose and renderers into a
 * WeaponAttackReplaySnapshot. The snapshot's ShouldContinueDirectReplay uses that window, capped
 * by the recorder's MaxDuration, to decide how long direct hits keep replaying.
 */
using System.Collections.Generic;
using System.Linq;
using DALROVO.CoreSystem;
using DALROVO.Projectiles;
using DALROVO.Utilities;
using UnityEngine;

namespace DALROVO.Weapons
{
    /// <summary>
    /// Holds one recording at a time. Every elapsed value is weapon.OwnerTime minus the time stored
    /// by Begin, and every position is relative to the position stored by Begin.
    /// </summary>
    internal sealed class ShadowAttackAnimationRecorder
    {
        /// <summary>
        /// This is the recording length, in the same units as weapon.OwnerTime.
        /// WeaponAttackReplaySnapshot also uses it as the upper bound of an action window.
        /// </summary>
        internal const float MaxDuration = 2f;
        private const int MaxFrames = 120;

        /// <summary>
        /// Frames store the weapon's position minus this value, so a replay can be placed at any
        /// origin.
        /// </summary>
        private Vector3 startPosition;
        private float startTime;
        /// <summary>
        /// All recorder calls except Begin do nothing while this is false. It becomes false again
        /// once Complete runs, so later calls cannot change a finished sequence.
        /// </summary>
        private bool isRecording;

        public ShadowAttackAnimationSequence CurrentSequence { get; private set; }
        public ShadowAttackActionWindow CurrentActionWindow { get; private set; }

        /// <summary>
        /// A null weapon leaves any current recording untouched.
        /// </summary>
        public void Begin(Weapon weapon)
        {
            if (!weapon)
                return;

            startTime = weapon.OwnerTime;
            startPosition = weapon.transform.position;
            // Begin always starts a fresh sequence and drops the previous window. Any earlier
            // sequence already handed to a builder is left as it was.
            CurrentSequence = new ShadowAttackAnimationSequence(null);
            CurrentActionWindow = null;
            isRecording = true;
            // Sampling right away gives the sequence a frame at elapsed 0.
            Sample(weapon);
        }

        public void Sample(Weapon weapon)
        {
            if (!isRecording || !weapon || CurrentSequence == null)
                return;

            // Elapsed is clamped at 0 in case the owner time falls below the start time.
            float elapsed = Mathf.Max(0f, weapon.OwnerTime - startTime);
            CurrentSequence.AddFrame(CaptureFrame(weapon, elapsed), MaxFrames);
            // When elapsed reaches the limit, for example at 2.0 with MaxDuration 2, the recording
            // completes. Any later Sample is then ignored.
            if (elapsed >= MaxDuration)
                Complete(weapon);
        }

        /// <summary>
        /// Only one window is kept. A second action event closes the open window at the same
        /// elapsed time and starts a new one, so windows never overlap.
        /// </summary>
        public void MarkActionEvent(Weapon weapon)
        {
            if (!isRecording || !weapon || CurrentSequence == null)
                return;

            float elapsed = Mathf.Max(0f, weapon.OwnerTime - startTime);
            CurrentActionWindow?.Close(elapsed);
            CurrentActionWindow = new ShadowAttackActionWindow(elapsed);
            CurrentSequence.MarkActionEvent(elapsed);
        }

        public void MarkActionEnd(Weapon weapon)
        {
            // This does nothing when no action event has opened a window.
            if (!isRecording || !weapon || CurrentActionWindow == null)
                return;

            CurrentActionWindow.Close(weapon.OwnerTime - startTime);
        }

        /// <summary>
        /// A null weapon still finalises the sequence, but no closing frame is captured.
        /// </summary>
        public void Complete(Weapon weapon)
        {
            if (!isRecording || CurrentSequence == null)
                return;

            if (weapon)
            {
                float elapsed = Mathf.Max(0f, weapon.OwnerTime - startTime);
                CurrentActionWindow?.Close(elapsed);
                // A final frame is added only when the sequence is empty or its Duration is below
                // the current elapsed time. A Complete that follows a Sample at the same time
                // therefore adds no second frame.
                if (CurrentSequence.Frames.Count == 0 || CurrentSequence.Duration < elapsed)
                    CurrentSequence.AddFrame(CaptureFrame(weapon, elapsed), MaxFrames);
            }

            CurrentSequence.Complete();
            isRecording = false;
        }

        private ShadowAttackAnimationFrame CaptureFrame(Weapon weapon, float elapsed)
        {
            return new ShadowAttackAnimationFrame(
                elapsed,
                weapon.transform.position - startPosition,
                weapon.transform.rotation,
                weapon.transform.localScale,
                CaptureLayer(weapon.BaseSpriteRenderer),
                CaptureLayer(weapon.WeaponSpriteRenderer),
                CaptureLayer(weapon.OptionalSpriteRenderer));
        }

        /// <summary>
        /// A missing renderer yields the Disabled layer.
        /// </summary>
        private static ShadowAttackSpriteLayerFrame CaptureLayer(SpriteRenderer renderer)
        {
            if (!renderer)
                return ShadowAttackSpriteLayerFrame.Disabled;

            // A layer counts as visible only when the renderer is enabled, its object is active in
            // the hierarchy and it has a sprite.
            bool visible = renderer.enabled && renderer.gameObject.activeInHierarchy && renderer.sprite;
            // The local transform is captured so that child offsets of each layer can be replayed.
            return new ShadowAttackSpriteLayerFrame(
                renderer.sprite,
                visible,
                renderer.sortingLayerID,
                renderer.sortingOrder,
                renderer.transform.localPosition,
                renderer.transform.localRotation,
                renderer.transform.localScale);
        }
    }

    /// <summary>
    /// Accumulates data across calls. Its lists are never cleared, so reusing one builder for
    /// another attack keeps adding to the earlier entries.
    /// </summary>
    public sealed class ShadowAttackReplayBuilder
    {
        private readonly List<Rect> directHitboxes = new List<Rect>();
        private readonly List<DamageInfo> directDamageInfos = new List<DamageInfo>();
        private readonly List<ShadowProjectileReplayRequest> projectileRequests = new List<ShadowProjectileReplayRequest>();
        private ShadowAttackAnimationSequence animationSequence;
        private ShadowAttackActionWindow actionWindow;
        /// <summary>
        /// This is passed into the snapshot, where it enables ShouldContinueDirectReplay.
        /// </summary>
        private bool directHitboxContinues;

        public void AddDirectHitboxes(IEnumerable<Rect> hitboxes)
        {
            if (hitboxes == null)
                return;

            directHitboxes.AddRange(hitboxes);
        }

        public void SetDirectHitboxContinues(bool continues)
        {
            directHitboxContinues = continues;
        }

        public void AddDirectDamageInfos(IEnumerable<DamageInfo> damageInfos)
        {
            if (damageInfos == null)
                return;

            directDamageInfos.AddRange(damageInfos);
        }

        public void AddProjectileRequests(IEnumerable<ShadowProjectileReplayRequest> requests)
        {
            if (requests == null)
                return;

            // Requests whose ProjectileData is missing or destroyed are dropped one by one. The
            // rest are kept in their original order.
            foreach (ShadowProjectileReplayRequest request in requests)
            {
                if (request.ProjectileData)
                    projectileRequests.Add(request);
            }
        }

        public void SetAnimationSequence(ShadowAttackAnimationSequence sequence)
        {
            animationSequence = sequence;
        }

        public void SetActionWindow(ShadowAttackActionWindow window)
        {
            actionWindow = window;
        }

        /// <summary>
        /// Reads the weapon's state at the time of the call and copies the collected lists with
        /// ToArray, so later Add calls do not change a built snapshot.
        /// </summary>
        internal WeaponAttackReplaySnapshot Build(Weapon weapon)
        {
            CoreSystem.Movement movement = weapon.Movement;
            // Facing falls back to 1 when there is no Movement component or when the reported
            // value is 0.
            int facingDirection = movement ? movement.FacingDirection : 1;
            if (facingDirection == 0)
                facingDirection = 1;

            // The mesh outputs stay null, and the matrix stays identity, unless a readable mesh is
            // found.
            TryCaptureMeshSnapshot(weapon, out Mesh meshSnapshot, out Material meshMaterial, out Matrix4x4 meshMatrix);
            return new WeaponAttackReplaySnapshot(
                weapon.Core,
                weapon.WeaponData,
                weapon.CurrentState,
                weapon.CurrentAttackCounter,
                weapon.ActionIndex,
                facingDirection,
                weapon.transform.position,
                weapon.Core ? weapon.Core.transform.position : weapon.transform.position,
                weapon.BaseSpriteRenderer ? weapon.BaseSpriteRenderer.sprite : null,
                weapon.WeaponSpriteRenderer ? weapon.WeaponSpriteRenderer.sprite : null,
                weapon.OptionalSpriteRenderer ? weapon.OptionalSpriteRenderer.sprite : null,
                weapon.OptionalSpriteRenderer && weapon.OptionalSpriteRenderer.enabled,
                directHitboxContinues,
                actionWindow,
                weapon.transform.eulerAngles.z,
                directHitboxes.ToArray(),
                directDamageInfos.ToArray(),
                projectileRequests.ToArray(),
                weapon.BaseSpriteRenderer ? weapon.BaseSpriteRenderer.sortingLayerID : 0,
                weapon.BaseSpriteRenderer ? weapon.BaseSpriteRenderer.sortingOrder : 0,
                meshSnapshot,
                meshMaterial,
                meshMatrix,
                animationSequence);
        }

        /// <summary>
        /// Captures only when the owner Core's RootRenderer is a MeshRenderer whose MeshFilter
        /// holds a readable shared mesh. In every other case the outputs keep their defaults and
        /// HasMeshSnapshot is false.
        /// </summary>
        private static void TryCaptureMeshSnapshot(Weapon weapon, out Mesh meshSnapshot, out Material meshMaterial, out Matrix4x4 meshMatrix)
        {
            meshSnapshot = null;
            meshMaterial = null;
            meshMatrix = Matrix4x4.identity;
            if (!weapon.Core || !(weapon.Core.RootRenderer is MeshRenderer meshRenderer))
                return;

            MeshFilter meshFilter = meshRenderer.GetComponent<MeshFilter>();
            Mesh sourceMesh = meshFilter ? meshFilter.sharedMesh : null;
            if (!sourceMesh || !sourceMesh.isReadable)
                return;

            // The snapshot gets its own Mesh copy, so later edits to the source mesh do not affect
            // it. The material is the shared one and is not copied.
            meshSnapshot = new Mesh { name = "ShadowAttackReplaySnapshotMesh" };
            MeshSnapshotUtility.CopyReadableMesh(sourceMesh, meshSnapshot);
            meshMaterial = meshRenderer.sharedMaterial;
            // The world matrix from the moment of capture fixes where the copied mesh is drawn.
            meshMatrix = meshRenderer.transform.localToWorldMatrix;
        }
    }

    /// <summary>
    /// Stores one projectile spawn as it happened, so the replay can spawn it again with the same
    /// data, pose and direction.
    /// </summary>
    public readonly struct ShadowProjectileReplayRequest
    {
        public ShadowProjectileReplayRequest(
            ProjectileSpawnInfo info,
            ProjectileDataSO projectileData,
            Vector3 position,
            Quaternion rotation,
            Vector2 direction,
            int facingDirection,
            float angleOffset)
        {
            Info = info;
            ProjectileData = projectileData;
            Position = position;
            Rotation = rotation;
            Direction = direction;
            // A facing of 0 is stored as 1, so replay code never sees a zero sign.
            FacingDirection = facingDirection == 0 ? 1 : facingDirection;
            AngleOffset = angleOffset;
        }

        public ProjectileSpawnInfo Info { get; }
        public ProjectileDataSO ProjectileData { get; }
        public Vector3 Position { get; }
        public Quaternion Rotation { get; }
        public Vector2 Direction { get; }
        public int FacingDirection { get; }
        public float AngleOffset { get; }
    }

    public sealed class WeaponAttackReplaySnapshot
    {
        /// <summary>
        /// This form always sets directHitboxContinues to false and leaves the action window null.
        /// Snapshots built with it never continue their direct replay.
        /// </summary>
        public WeaponAttackReplaySnapshot(
            Core ownerCore,
            WeaponDataSO weaponData,
            WeaponStateType state,
            int attackCounter,
            int actionIndex,
            int facingDirection,
            Vector3 originPosition,
            Vector3? ownerPosition,
            Sprite baseSprite,
            Sprite weaponSprite,
            Sprite optionalSprite,
            bool optionalSpriteEnabled,
            float attackRotationZ = 0f,
            IReadOnlyList<Rect> directHitboxes = null,
            IReadOnlyList<DamageInfo> directDamageInfos = null,
            IReadOnlyList<ShadowProjectileReplayRequest> projectileRequests = null,
            int sortingLayerId = 0,
            int sortingOrder = 0,
            Mesh meshSnapshot = null,
            Material meshMaterial = null,
            Matrix4x4? meshMatrix = null,
            ShadowAttackAnimationSequence animationSequence = null)
            : this(
                ownerCore,
                weaponData,
                state,
                attackCounter,
                actionIndex,
                facingDirection,
                originPosition,
                ownerPosition,
                baseSprite,
                weaponSprite,
                optionalSprite,
                optionalSpriteEnabled,
                false,
                null,
                attackRotationZ,
                directHitboxes,
                directDamageInfos,
                projectileRequests,
                sortingLayerId,
                sortingOrder,
                meshSnapshot,
                meshMaterial,
                meshMatrix,
                animationSequence)
        {
        }

        public WeaponAttackReplaySnapshot(
            Core ownerCore,
            WeaponDataSO weaponData,
            WeaponStateType state,
            int attackCounter,
            int actionIndex,
            int facingDirection,
            Vector3 originPosition,
            Vector3? ownerPosition,
            Sprite baseSprite,
            Sprite weaponSprite,
            Sprite optionalSprite,
            bool optionalSpriteEnabled,
            bool directHitboxContinues,
            ShadowAttackActionWindow actionWindow,
            float attackRotationZ = 0f,
            IReadOnlyList<Rect> directHitboxes = null,
            IReadOnlyList<DamageInfo> directDamageInfos = null,
            IReadOnlyList<ShadowProjectileReplayRequest> projectileRequests = null,
            int sortingLayerId = 0,
            int sortingOrder = 0,
            Mesh meshSnapshot = null,
            Material meshMaterial = null,
            Matrix4x4? meshMatrix = null,
            ShadowAttackAnimationSequence animationSequence = null)
        {
            OwnerCore = ownerCore;
            WeaponData = weaponData;
            State = state;
            AttackCounter = attackCounter;
            ActionIndex = actionIndex;
            FacingDirection = facingDirection == 0 ? 1 : facingDirection;
            OriginPosition = originPosition;
            // A missing owner position falls back to the origin position.
            OwnerPosition = ownerPosition ?? originPosition;
            BaseSprite = baseSprite;
            WeaponSprite = weaponSprite;
            OptionalSprite = optionalSprite;
            OptionalSpriteEnabled = optionalSpriteEnabled;
            AttackRotationZ = attackRotationZ;
            // The input lists are copied and null lists become empty arrays, so the collection
            // properties are never null.
            DirectHitboxes = directHitboxes?.ToArray() ?? System.Array.Empty<Rect>();
            DirectDamageInfos = directDamageInfos?.ToArray() ?? System.Array.Empty<DamageInfo>();
            // Projectile requests are filtered again because this constructor can be called
            // directly, without the builder's filter.
            ProjectileRequests = projectileRequests?.Where(request => request.ProjectileData).ToArray() ?? System.Array.Empty<ShadowProjectileReplayRequest>();
            SortingLayerId = sortingLayerId;
            SortingOrder = sortingOrder;
            MeshSnapshot = meshSnapshot;
            MeshMaterial = meshMaterial;
            MeshMatrix = meshMatrix ?? Matrix4x4.identity;
            AnimationSequence = animationSequence;
            DirectHitboxContinues = directHitboxContinues;
            ActionWindow = actionWindow;
        }

        public Core OwnerCore { get; }
        public WeaponDataSO WeaponData { get; }
        public WeaponStateType State { get; }
        public int AttackCounter { get; }
        public int ActionIndex { get; }
        public int FacingDirection { get; }
        public Vector3 OriginPosition { get; }
        public Vector3 OwnerPosition { get; }
        public Sprite BaseSprite { get; }
        public Sprite WeaponSprite { get; }
        public Sprite OptionalSprite { get; }
        public bool OptionalSpriteEnabled { get; }
        public float AttackRotationZ { get; }
        public IReadOnlyList<Rect> DirectHitboxes { get; }
        public IReadOnlyList<DamageInfo> DirectDamageInfos { get; }
        public IReadOnlyList<ShadowProjectileReplayRequest> ProjectileRequests { get; }
        public int SortingLayerId { get; }
        public int SortingOrder { get; }
        public Mesh MeshSnapshot { get; }
        public Material MeshMaterial { get; }
        public Matrix4x4 MeshMatrix { get; }
        public ShadowAttackAnimationSequence AnimationSequence { get; }
        public bool DirectHitboxContinues { get; }
        public ShadowAttackActionWindow ActionWindow { get; }
        /// <summary>
        /// The value is -1 when there is no animation sequence.
        /// </summary>
        public float ActionEventTime => AnimationSequence?.ActionEventTime ?? -1f;

        /// <summary>
        /// Direct replay needs at least one hitbox and at least one damage info.
        /// </summary>
        public bool HasDirectReplay => DirectHitboxes.Count > 0 && DirectDamageInfos.Count > 0;
        public bool HasProjectileReplay => ProjectileRequests.Count > 0;
        public bool HasMeshSnapshot => MeshSnapshot && MeshMaterial;
        public bool HasAnimationSequence => AnimationSequence?.HasFrames == true;

        /// <summary>
        /// Elapsed is clamped at 0. The limit is MaxDuration minus the window's start, clamped at
        /// 0. A closed window that reports a duration uses the smaller of the two. For example,
        /// with a start of 0.5, the limit is 1.5. A duration of 0.8 then continues while elapsed is
        /// below 0.8, and without a duration it continues while elapsed is below 1.5. A window
        /// starting at 2 or later never continues.
        /// </summary>
        public bool ShouldContinueDirectReplay(float elapsed)
        {
            if (!DirectHitboxContinues || ActionWindow == null)
                return false;

            float normalizedElapsed = Mathf.Max(0f, elapsed);
            float actionWindowMax = Mathf.Max(0f, ShadowAttackAnimationRecorder.MaxDuration - ActionWindow.StartTime);
            return ActionWindow.TryGetDuration(out float duration)
                ? normalizedElapsed < Mathf.Min(duration, actionWindowMax)
                : normalizedElapsed < actionWindowMax;
        }
    }
}
