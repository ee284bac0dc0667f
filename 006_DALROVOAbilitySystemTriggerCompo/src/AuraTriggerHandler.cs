/*
 * Gives an aura object a kinematic Rigidbody2D and a trigger CircleCollider2D, passes trigger
 * enter and exit on to the owning AuraTrigger, and answers overlap queries on that collider. Its
 * uniform scale is an authored ratio times the combined value of dynamic scale requests, and
 * Update advances those requests on the owner's gameplay clock. ReturnToPool resets this state and
 * cancels any pending clear of resynced enter targets before the object goes back to the pool.
 */
using System.Collections;
using System.Collections.Generic;
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using UnityEngine;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    public class AuraTriggerHandler : MonoBehaviour, IDynamicScaleReceiver
    {
        /// <summary>
        /// Receives the forwarded trigger callbacks; it is null after ReturnToPool, so any late
        /// callbacks are dropped.
        /// </summary>
        private AuraTrigger parent;

        private CircleCollider2D circleCollider;
        private Rigidbody2D rb;
        private IGameplayClock ownerClock;
        /// <summary>
        /// Setup and ReturnToPool bump this value, and a pending clear coroutine acts only if its
        /// captured version still matches, so a clear cannot reach an earlier owner.
        /// </summary>
        private int setupVersion;
        private Coroutine clearResyncedEnterTargetsCoroutine;
        private readonly DynamicScaleTokenStack dynamicScaleTokens = new();
        /// <summary>
        /// Holds one state per token, with the origin and elapsed time that request is measured
        /// from; the token stack holds only the evaluated factors.
        /// </summary>
        private readonly Dictionary<DynamicScaleToken, AuraDynamicScaleRequestState> dynamicScaleRequests = new();
        private float authoredScale = 1f;

        public void Setup(AuraTrigger newParent, float radius, LayerMask layer, IGameplayClock newOwnerClock = null)
        {
            setupVersion++;
            parent = newParent;
            ownerClock = newOwnerClock;
            rb = gameObject.GetOrAddComponent<Rigidbody2D>();
            this.rb.isKinematic = true;
            circleCollider = gameObject.GetOrAddComponent<CircleCollider2D>();
            circleCollider.isTrigger = true;
            circleCollider.radius = radius;
            gameObject.layer = (int)layer;
        }

        public void SetScale(float ratio)
        {
            authoredScale = Mathf.Max(0f, ratio);
            ApplyCombinedScale();
        }

        public void ApplyDynamicScale(DynamicScaleRequest request)
        {
            if ((request.Channels & DynamicScaleChannel.AuraRadius) == 0)
            {
                return;
            }

            // Applying a token that is already present replaces its state, which restarts elapsed
            // time and makes the current position the new origin; the first value is evaluated
            // with zero elapsed time.
            var state = new AuraDynamicScaleRequestState(request, transform.position);
            dynamicScaleRequests[request.Token] = state;
            var value = state.Evaluate(this, 0f);
            dynamicScaleTokens.Set(request.Token, value);
            ApplyCombinedScale();
        }

        public void ClearDynamicScale(DynamicScaleToken token)
        {
            dynamicScaleRequests.Remove(token);
            if (dynamicScaleTokens.Clear(token))
            {
                ApplyCombinedScale();
            }
        }

        private void Update()
        {
            // Without an owner clock, requests keep the value they had when applied and never
            // advance.
            if (ownerClock == null)
            {
                return;
            }

            TickDynamicScale(ownerClock.DeltaTime);
        }

        private void TickDynamicScale(float deltaTime)
        {
            // A negative delta is skipped. A zero delta still re-evaluates, which updates
            // Move-driven requests if the aura has moved.
            if (dynamicScaleRequests.Count == 0 || deltaTime < 0f)
            {
                return;
            }

            foreach (var state in dynamicScaleRequests.Values)
            {
                dynamicScaleTokens.Set(state.Request.Token, state.Evaluate(this, deltaTime));
            }

            ApplyCombinedScale();
        }

        private void ApplyCombinedScale()
        {
            // Example: an authored scale of 1.5 with an effective dynamic scale of 2 gives a local
            // scale of 3 on every axis, and that also scales the collider's world radius.
            transform.localScale = Vector3.one * authoredScale * dynamicScaleTokens.EffectiveScale;
        }

        public bool Contains(Collider2D target)
        {
            // Unity's implicit bool check treats destroyed colliders as false, so a missing,
            // destroyed or disabled collider on either side never counts as contained.
            if (!circleCollider || !circleCollider.enabled || !target || !target.enabled)
            {
                return false;
            }

            return circleCollider.Distance(target).isOverlapped;
        }

        public int CollectOverlaps(List<Collider2D> results)
        {
            if (results == null)
            {
                throw new System.ArgumentNullException(nameof(results));
            }

            if (!circleCollider || !circleCollider.enabled)
            {
                return 0;
            }

            ContactFilter2D filter = default;
            filter.NoFilter();
            return circleCollider.OverlapCollider(filter, results);
        }

        public void ScheduleResyncedEnterTargetClear()
        {
            if (clearResyncedEnterTargetsCoroutine != null)
            {
                StopCoroutine(clearResyncedEnterTargetsCoroutine);
            }

            clearResyncedEnterTargetsCoroutine = StartCoroutine(ClearResyncedEnterTargetsAfterPhysicsStep(setupVersion));
        }

        public void ReturnToPool()
        {
            // The version is bumped first and the coroutine is stopped, so no pending clear can
            // reach the next owner; scale is reset to 1 so a reused instance starts unscaled.
            setupVersion++;
            if (clearResyncedEnterTargetsCoroutine != null)
            {
                StopCoroutine(clearResyncedEnterTargetsCoroutine);
                clearResyncedEnterTargetsCoroutine = null;
            }
            parent = null;
            ownerClock = null;
            authoredScale = 1f;
            dynamicScaleRequests.Clear();
            dynamicScaleTokens.ClearAll();
            ApplyCombinedScale();
            AssetsManager.ReturnObjectToPool(gameObject);
        }

        private IEnumerator ClearResyncedEnterTargetsAfterPhysicsStep(int version)
        {
            // Resumes after the next physics step and then waits one more frame, so enter
            // callbacks from that step are handled before the parent clears its resynced targets.
            yield return new WaitForFixedUpdate();
            yield return null;

            if (version == setupVersion)
            {
                parent?.ClearResyncedEnterTargets();
            }
            clearResyncedEnterTargetsCoroutine = null;
        }

        private void OnTriggerEnter2D(Collider2D coll)
        {
            parent?.HandleEnter(coll);
        }

        private void OnTriggerExit2D(Collider2D coll)
        {
            parent?.HandleExit(coll);
        }

        private sealed class AuraDynamicScaleRequestState
        {
            private readonly Vector3 origin;
            private float elapsedTime;

            public DynamicScaleRequest Request { get; }

            public AuraDynamicScaleRequestState(DynamicScaleRequest request, Vector3 origin)
            {
                Request = request;
                this.origin = origin;
            }

            /// <summary>
            /// Move mode divides the distance travelled from the origin by the profile distance, so
            /// 3 units over 6 gives 0.5. Other modes accumulate time, so 0.5 s into a 2 s duration
            /// gives 0.25. A non-positive distance or duration gives 1, and the ratio is not
            /// clamped before the profile evaluates it.
            /// </summary>
            public float Evaluate(AuraTriggerHandler handler, float deltaTime)
            {
                var profile = Request.Profile;
                if (profile == null)
                {
                    return 1f;
                }

                float normalized;
                switch (profile.DriverMode)
                {
                    case DynamicScaleDriverMode.Move:
                        normalized = profile.Distance > 0f
                            ? Vector3.Distance(origin, handler.transform.position) / profile.Distance
                            : 1f;
                        break;
                    default:
                        elapsedTime += deltaTime;
                        normalized = profile.Duration > 0f ? elapsedTime / profile.Duration : 1f;
                        break;
                }

                return profile.Evaluate(normalized);
            }
        }
    }
}
