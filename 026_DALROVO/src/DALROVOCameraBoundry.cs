/*
 * Builds a trigger polygon from its boundary settings and, when the player enters it, has the
 * CameraManager singleton either confine the main camera to that polygon or enable a sub-camera
 * that follows the player. On exit, the decision is deferred to a coroutine that re-checks
 * overlaps after each physics step. That coroutine first looks for a sibling boundary in the same
 * Room, or under the same root, and also waits while the player crosses a narrow gap between two
 * boundaries. Only when neither case holds does it hand control back to the parent Room's gameplay
 * camera or to the main camera. When the scene manager restores the gameplay camera, the boundary
 * re-applies itself if the player already overlaps it, because a player who is already inside
 * raises no new enter event.
 */
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using PixelCrushers;
using System.Collections;
using Sirenix.OdinInspector;

namespace DALROVO{
    [MovedFrom(true, null, "DALROVO.Runtime", null)] 
    public class DALROVOCameraBoundry : MonoBehaviour
    {
        /// <summary>
        /// Widest gap, in world units, between this boundary and a separate sibling that still
        /// counts as a handoff corridor the player may be crossing.
        /// </summary>
        private const float MaxBoundaryHandoffGap = 2f;
        /// <summary>
        /// Slack added to the gap width when testing whether the player's distances to both
        /// boundaries add up to a straight crossing.
        /// </summary>
        private const float BoundaryHandoffPathTolerance = 0.05f;
        /// <summary>
        /// One cached yield instruction shared by every exit coroutine, so waiting a physics step
        /// allocates nothing.
        /// </summary>
        private static readonly WaitForFixedUpdate WaitForPhysicsStep = new WaitForFixedUpdate();

        [SerializeField] private BoundrySettings boundarySettings;
        PolygonCollider2D coll;

        private void Awake() 
        {
            // The collider is built in Awake, so it exists before the first trigger callback and
            // before siblings query it.
            SetBoundary();
            gameObject.layer = LayerMask.NameToLayer("Interactable");
        }
        private void OnEnable()
        {
            POBSceneManager.OnAfterGameplayCameraRestored += HandleGameplayCameraRestored;
        }

        private void OnDisable()
        {
            POBSceneManager.OnAfterGameplayCameraRestored -= HandleGameplayCameraRestored;
        }

        private void SetBoundary()
        {
            BuildBoundaryCollider();
                         
        }
         /// <summary>
         /// Reuses an existing PolygonCollider2D or adds one, then overwrites only path 0 with the
         /// configured points; any other paths on the collider are kept.
         /// </summary>
         private PolygonCollider2D BuildBoundaryCollider()
        {
            coll = this.GetOrAddComponent<PolygonCollider2D>();
            coll.isTrigger = true;
            coll.SetPath(0, boundarySettings.Boundary.ToPoints());
            return coll;
        }

        /// <summary>
        /// Siblings call this on each other, possibly before this object's Awake has run, so an
        /// empty cache falls back to GetComponent, which never adds a collider.
        /// </summary>
        private PolygonCollider2D GetBoundaryCollider()
        {
            if (!coll)
            {
                coll = GetComponent<PolygonCollider2D>();
            }

            return coll;
        }
        
        private void OnTriggerEnter2D(Collider2D other)
        {
            ApplyEnter(other);
        }

        /// <summary>
        /// Shared by the trigger callback, the camera-restore handler and sibling handoff, so all
        /// three apply the same checks. A main confiner swaps the main camera's bounds, while any
        /// other boundary enables a sub-camera that tracks the player's transform.
        /// </summary>
        private void ApplyEnter(Collider2D other)
        {
            if (!boundarySettings.SetAsConfinerOnEnter)
            {
                return;
            }

            if (!TryGetPlayerFromCollider(other, out Player player))
            {
                return;
            }

            PolygonCollider2D boundaryCollider = GetBoundaryCollider();
            if (!boundaryCollider)
            {
                return;
            }

            if (boundarySettings.SetAsMainConfiner)
            {
                PersistentSingleton<CameraManager>.Instance.EnableMainCamera(boundaryCollider, boundarySettings);
                return;
            }

            PersistentSingleton<CameraManager>.Instance.EnableSubCamera(boundaryCollider, boundarySettings, player.transform);
        }

        /// <summary>
        /// Runs after the gameplay camera is restored; it only re-enters if the player overlaps
        /// right now.
        /// </summary>
        private void HandleGameplayCameraRestored()
        {
            if (!isActiveAndEnabled || !boundarySettings.SetAsConfinerOnEnter)
            {
                return;
            }

            if (!TryGetOverlappingPlayerCollider(out Collider2D playerCollider))
            {
                return;
            }

            ApplyEnter(playerCollider);
        }

        /// <summary>
        /// Queries Distance at call time instead of relying on trigger events, so the answer
        /// reflects the current frame. The out collider is already filled once the player's
        /// collider is found, even when the method returns false because of the boundary checks or
        /// the overlap result, and the exit coroutine relies on that.
        /// </summary>
        private bool TryGetOverlappingPlayerCollider(out Collider2D playerCollider)
        {
            playerCollider = null;

            Player player = PersistentSingleton<Player>.Instance;
            if (!player)
            {
                return false;
            }

            playerCollider = player.GetComponent<Collider2D>();
            if (!playerCollider || !playerCollider.enabled)
            {
                return false;
            }

            PolygonCollider2D boundaryCollider = GetBoundaryCollider();
            if (!boundaryCollider || !boundaryCollider.enabled)
            {
                return false;
            }

            return boundaryCollider.Distance(playerCollider).isOverlapped;
        }

        private void OnTriggerExit2D(Collider2D other)
        {
            if (!isActiveAndEnabled || !boundarySettings.SetAsConfinerOnEnter)
            {
                return;
            }

            if (!TryGetPlayerFromCollider(other, out _))
            {
                return;
            }

            PolygonCollider2D boundaryCollider = GetBoundaryCollider();
            // Only the boundary the CameraManager currently treats as active reacts to the player
            // leaving; others ignore the exit.
            if (!boundaryCollider || PersistentSingleton<CameraManager>.Instance.ActiveGameplayBoundary != boundaryCollider)
            {
                return;
            }

            StartCoroutine(ResolveExitAfterPhysicsStep(boundaryCollider));
        }

        /// <summary>
        /// Siblings are gathered once. Each pass waits one physics step, then quits silently if
        /// this component is disabled, another boundary has become active, or the player overlaps
        /// this boundary again. An unusable player collider uses a plain break, which skips the
        /// loop condition and goes straight to restoring the camera. A sibling that takes over ends
        /// the coroutine; otherwise it keeps waiting while the player sits in a handoff gap.
        /// </summary>
        private IEnumerator ResolveExitAfterPhysicsStep(PolygonCollider2D boundaryCollider)
        {
            DALROVOCameraBoundry[] siblingBoundaries = GetSiblingCameraBoundaries();
            Collider2D playerCollider;

            do
            {
                yield return WaitForPhysicsStep;

                if (!isActiveAndEnabled)
                {
                    yield break;
                }

                if (!boundaryCollider || PersistentSingleton<CameraManager>.Instance.ActiveGameplayBoundary != boundaryCollider)
                {
                    yield break;
                }

                if (TryGetOverlappingPlayerCollider(out playerCollider))
                {
                    yield break;
                }

                if (!IsUsableCollider(playerCollider))
                {
                    break;
                }

                if (TryActivateOverlappingSiblingBoundary(boundaryCollider, playerCollider, siblingBoundaries))
                {
                    yield break;
                }
            }
            while (IsInsideAnyBoundaryHandoff(boundaryCollider, playerCollider, siblingBoundaries));

            // A main confiner hands back to its Room's camera, while a sub-camera boundary returns
            // to the main camera over ExitDuration.
            if (boundarySettings.SetAsMainConfiner)
            {
                RestoreParentRoomGameplayCamera();
                yield break;
            }

            PersistentSingleton<CameraManager>.Instance.EnableMainCamera(boundarySettings.ExitDuration, null, 0f, false);
        }

        /// <summary>
        /// Includes inactive objects and this component itself; TryGetEligibleSiblingCollider
        /// filters both out.
        /// </summary>
        private DALROVOCameraBoundry[] GetSiblingCameraBoundaries()
        {
            Room room = GetComponentInParent<Room>();
            Transform roomRoot = room ? room.transform : transform.root;
            return roomRoot.GetComponentsInChildren<DALROVOCameraBoundry>(true);
        }

        /// <summary>
        /// Only the first eligible sibling that overlaps the player is tried. The result is true
        /// only if that sibling's ApplyEnter actually changed the active boundary, so a sibling
        /// that returns early leaves the exit pending.
        /// </summary>
        private bool TryActivateOverlappingSiblingBoundary(
            PolygonCollider2D sourceBoundary,
            Collider2D playerCollider,
            DALROVOCameraBoundry[] siblingBoundaries)
        {
            foreach (DALROVOCameraBoundry sibling in siblingBoundaries)
            {
                if (!TryGetEligibleSiblingCollider(sibling, sourceBoundary, out PolygonCollider2D destinationBoundary))
                {
                    continue;
                }

                ColliderDistance2D boundaryDistance = destinationBoundary.Distance(playerCollider);
                if (!boundaryDistance.isValid || !boundaryDistance.isOverlapped)
                {
                    continue;
                }

                sibling.ApplyEnter(playerCollider);
                return PersistentSingleton<CameraManager>.Instance.ActiveGameplayBoundary != sourceBoundary;
            }

            return false;
        }

        private bool IsInsideAnyBoundaryHandoff(
            PolygonCollider2D sourceBoundary,
            Collider2D playerCollider,
            DALROVOCameraBoundry[] siblingBoundaries)
        {
            foreach (DALROVOCameraBoundry sibling in siblingBoundaries)
            {
                if (!TryGetEligibleSiblingCollider(sibling, sourceBoundary, out PolygonCollider2D destinationBoundary))
                {
                    continue;
                }

                if (IsInsideBoundaryHandoff(sourceBoundary, destinationBoundary, playerCollider, MaxBoundaryHandoffGap))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A sibling qualifies if it is alive, enabled and not this object, enters as a confiner,
        /// and has a usable collider different from the source.
        /// </summary>
        private bool TryGetEligibleSiblingCollider(
            DALROVOCameraBoundry sibling,
            PolygonCollider2D sourceBoundary,
            out PolygonCollider2D siblingCollider)
        {
            siblingCollider = null;

            if (!sibling || sibling == this || !sibling.isActiveAndEnabled)
            {
                return false;
            }

            if (!sibling.boundarySettings.SetAsConfinerOnEnter)
            {
                return false;
            }

            siblingCollider = sibling.GetBoundaryCollider();
            return IsUsableCollider(siblingCollider) && siblingCollider != sourceBoundary;
        }

        /// <summary>
        /// True when the two boundaries are separate but at most maxGap apart, the player touches
        /// neither, and the player's two distances sum to about the gap. Example: gap 1.5, player
        /// 0.6 from source and 0.9 from destination gives 1.5 &lt;= 1.55, true; at 1.0 and 0.9 the
        /// sum is 1.9, false.
        /// </summary>
        private static bool IsInsideBoundaryHandoff(
            Collider2D sourceBoundary,
            Collider2D destinationBoundary,
            Collider2D playerCollider,
            float maxGap)
        {
            if (maxGap <= 0f)
            {
                return false;
            }

            if (!IsUsableCollider(sourceBoundary) || !IsUsableCollider(destinationBoundary) || !IsUsableCollider(playerCollider))
            {
                return false;
            }

            ColliderDistance2D boundaryDistance = sourceBoundary.Distance(destinationBoundary);
            // Overlapping boundaries are rejected here because the sibling-overlap check already
            // covers them.
            if (!boundaryDistance.isValid || boundaryDistance.isOverlapped || boundaryDistance.distance > maxGap)
            {
                return false;
            }

            ColliderDistance2D sourceDistance = sourceBoundary.Distance(playerCollider);
            ColliderDistance2D destinationDistance = destinationBoundary.Distance(playerCollider);
            if (!sourceDistance.isValid || !destinationDistance.isValid)
            {
                return false;
            }

            if (sourceDistance.isOverlapped || destinationDistance.isOverlapped)
            {
                return false;
            }

            return sourceDistance.distance + destinationDistance.distance <= boundaryDistance.distance + BoundaryHandoffPathTolerance;
        }

        /// <summary>
        /// Requires the collider object to exist, the collider to be enabled, and its GameObject to
        /// be active in the hierarchy.
        /// </summary>
        private static bool IsUsableCollider(Collider2D collider)
        {
            return collider && collider.enabled && collider.gameObject.activeInHierarchy;
        }
        
        private static bool TryGetPlayerFromCollider(Collider2D other, out Player player)
        {
            player = null;
            if (!other)
            {
                return false;
            }

            player = PersistentSingleton<Player>.Instance;
            if (!player)
            {
                return false;
            }

            // Matches any collider under the Player singleton's hierarchy, so child colliders
            // count as the player too.
            return other.GetComponentInParent<Player>() == player;
        }

        /// <summary>
        /// Falls back to the main camera when no Room ancestor exists.
        /// </summary>
        private void RestoreParentRoomGameplayCamera()
        {
            Room room = GetComponentInParent<Room>();
            if (room)
            {
                room.EnableGameplayCamera();
                return;
            }

            PersistentSingleton<CameraManager>.Instance.EnableMainCamera(boundarySettings.ExitDuration, null, 0f, false);
        }
    }
}
