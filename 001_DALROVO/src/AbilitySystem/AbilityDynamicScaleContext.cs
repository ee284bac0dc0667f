/*
 * Holds dynamic scale overrides for damage hit boxes, projectiles and aura visuals in static maps
 * shared by every ability, at two scopes. Per-execution entries are keyed by handler, lifecycle
 * version and execution epoch, and are accepted only while the execution token is current.
 * Installed entries are keyed by the handler object and stay until cleared. Hit-box reads multiply
 * the installed scale by the execution scale, and projectile reads concatenate installed requests
 * then execution requests. Aura requests go straight to registered receivers; installed ones are
 * also stored and replayed to receivers that register later. ClearExecution,
 * ClearInstalledScaleRequest and ClearAll remove state at each scope.
 */
using System.Collections.Generic;
using DALROVO.Projectiles;
using DALROVO.Utilities;
using Sirenix.OdinInspector;
using UnityEngine;

namespace DALROVO.AbilitySystem
{
    /// <summary>
    /// 绑定当前 Ability 执行链的动态缩放扩展上下文。
    /// </summary>
    public static class AbilityDynamicScaleContext
    {

        /// <summary>
        /// Execution-scoped state: the key includes lifecycle version and epoch, so entries from
        /// one run of an ability are invisible to a later run of the same handler.
        /// </summary>
        private static readonly Dictionary<ExecutionKey, DamageHitBoxScaleState> DamageHitBoxStates = new Dictionary<ExecutionKey, DamageHitBoxScaleState>();
        private static readonly Dictionary<ExecutionKey, List<DynamicScaleRequest>> ProjectileScaleRequests = new Dictionary<ExecutionKey, List<DynamicScaleRequest>>();
        /// <summary>
        /// Aura receivers and the three Installed maps are keyed by the handler object itself and
        /// outlive individual executions until cleared by token or by ClearAll.
        /// </summary>
        private static readonly Dictionary<object, List<IDynamicScaleReceiver>> AuraReceivers = new Dictionary<object, List<IDynamicScaleReceiver>>();
        private static readonly Dictionary<object, DamageHitBoxScaleState> InstalledDamageHitBoxStates = new Dictionary<object, DamageHitBoxScaleState>();
        private static readonly Dictionary<object, List<DynamicScaleRequest>> InstalledProjectileScaleRequests = new Dictionary<object, List<DynamicScaleRequest>>();
        private static readonly Dictionary<object, List<DynamicScaleRequest>> InstalledAuraScaleRequests = new Dictionary<object, List<DynamicScaleRequest>>();

        public static void SetDamageHitBoxScale(
            AbilityHandler.AbilityExecutionToken executionToken,
            DynamicScaleToken token,
            DynamicScaleDamageHitBoxTargets targets,
            float scale,
            bool scaleOffset)
        {
            // Writes are dropped when the token is null or no longer current, so late calls from a
            // finished execution leave nothing behind.
            if (!ExecutionKey.TryCreate(executionToken, out var key))
            {
                return;
            }

            // The state is created before the flags are checked, so targets with neither bit set
            // still leave an empty entry.
            if (!DamageHitBoxStates.TryGetValue(key, out var state))
            {
                state = new DamageHitBoxScaleState();
                DamageHitBoxStates[key] = state;
            }

            // Both bits may be set, in which case the same token and scale go into both buckets.
            if ((targets & DynamicScaleDamageHitBoxTargets.Self) != 0)
            {
                state.Self.Set(token, scale, scaleOffset);
            }

            if ((targets & DynamicScaleDamageHitBoxTargets.Target) != 0)
            {
                state.Target.Set(token, scale, scaleOffset);
            }
        }

        public static void SetInstalledDamageHitBoxScale(
            object handlerKey,
            DynamicScaleToken token,
            DynamicScaleDamageHitBoxTargets targets,
            float scale,
            bool scaleOffset)
        {
            // Unlike the execution variant there is no currency check; this state lives until
            // ClearInstalledScaleRequest or ClearAll.
            if (handlerKey == null)
            {
                return;
            }

            if (!InstalledDamageHitBoxStates.TryGetValue(handlerKey, out var state))
            {
                state = new DamageHitBoxScaleState();
                InstalledDamageHitBoxStates[handlerKey] = state;
            }

            if ((targets & DynamicScaleDamageHitBoxTargets.Self) != 0)
            {
                state.Self.Set(token, scale, scaleOffset);
            }

            if ((targets & DynamicScaleDamageHitBoxTargets.Target) != 0)
            {
                state.Target.Set(token, scale, scaleOffset);
            }
        }

        public static bool TryGetDamageHitBoxScale(
            DynamicScaleDamageHitBoxTargets target,
            out float scale,
            out bool scaleOffset)
        {
            // Reads against whichever execution AbilityHandler reports as current.
            return TryGetDamageHitBoxScale(AbilityHandler.CurrentExecutionToken, target, out scale, out scaleOffset);
        }

        public static bool TryGetDamageHitBoxScale(
            AbilityHandler.AbilityExecutionToken executionToken,
            DynamicScaleDamageHitBoxTargets target,
            out float scale,
            out bool scaleOffset)
        {
            // Neutral values are returned when nothing applies: scale 1 and offset scaling on.
            scale = 1f;
            scaleOffset = true;

            if (!ExecutionKey.TryCreate(executionToken, out var key))
            {
                return false;
            }

            bool found = false;

            // Installed scale is applied first and execution scale second. Scales multiply and the
            // later bucket's ScaleOffset wins; for example, installed 1.5 and execution 2 give 3,
            // with the offset taken from the execution bucket.
            if (InstalledDamageHitBoxStates.TryGetValue(executionToken.HandlerKey, out var installedState))
            {
                found |= TryComposeDamageHitBoxScale(installedState, target, ref scale, ref scaleOffset);
            }

            if (DamageHitBoxStates.TryGetValue(key, out var state))
            {
                found |= TryComposeDamageHitBoxScale(state, target, ref scale, ref scaleOffset);
            }

            return found;
        }

        public static void AddProjectileScaleRequest(AbilityHandler.AbilityExecutionToken executionToken, DynamicScaleRequest request)
        {
            // Same currency gate as SetDamageHitBoxScale.
            if (!ExecutionKey.TryCreate(executionToken, out var key))
            {
                return;
            }

            AddOrReplaceRequest(ProjectileScaleRequests, key, request);
        }

        public static void AddInstalledProjectileScaleRequest(object handlerKey, DynamicScaleRequest request)
        {
            if (handlerKey == null)
            {
                return;
            }

            AddOrReplaceRequest(InstalledProjectileScaleRequests, handlerKey, request);
        }

        public static void AddInstalledAuraScaleRequest(object handlerKey, DynamicScaleRequest request)
        {
            if (handlerKey == null)
            {
                return;
            }

            // The request is stored first and then pushed to receivers already registered;
            // receivers that register later get it through the replay in RegisterAuraReceiver.
            AddOrReplaceRequest(InstalledAuraScaleRequests, handlerKey, request);

            if (!AuraReceivers.TryGetValue(handlerKey, out var receivers))
            {
                return;
            }

            for (int i = 0; i < receivers.Count; i++)
            {
                // Null entries in the receiver list are skipped.
                receivers[i]?.ApplyDynamicScale(request);
            }
        }

        /// <summary>
        /// Keeps at most one request per token. A request whose token equals an existing one
        /// overwrites it in place and keeps its position, while a new token appends. For example,
        /// [A, B] plus B' gives [A, B'], and plus C gives [A, B, C].
        /// </summary>
        private static void AddOrReplaceRequest<TKey>(
            Dictionary<TKey, List<DynamicScaleRequest>> requestMap,
            TKey key,
            DynamicScaleRequest request)
        {
            if (!requestMap.TryGetValue(key, out var requests))
            {
                requests = new List<DynamicScaleRequest>();
                requestMap[key] = requests;
            }

            for (int i = 0; i < requests.Count; i++)
            {
                var existing = requests[i];
                if (!existing.Token.Equals(request.Token))
                {
                    continue;
                }

                requests[i] = request;
                return;
            }

            requests.Add(request);
        }

        public static bool TryGetProjectileScaleRequests(out IReadOnlyList<DynamicScaleRequest> requests)
        {
            requests = null;
            // Only the current execution is consulted; no overload takes an explicit token.
            if (!ExecutionKey.TryCreate(AbilityHandler.CurrentExecutionToken, out var executionKey))
            {
                return false;
            }

            var handlerKey = AbilityHandler.CurrentExecutionToken.HandlerKey;
            InstalledProjectileScaleRequests.TryGetValue(handlerKey, out var installedResult);
            var hasInstalledRequests = installedResult != null && installedResult.Count > 0;

            ProjectileScaleRequests.TryGetValue(executionKey, out var executionResult);
            var hasExecutionRequests = executionResult != null && executionResult.Count > 0;

            if (!hasInstalledRequests && !hasExecutionRequests)
            {
                return false;
            }

            // When only one source has entries, the stored list itself is handed out, not a copy,
            // so it reflects later adds and clears.
            if (!hasInstalledRequests)
            {
                requests = executionResult;
                return true;
            }

            if (!hasExecutionRequests)
            {
                requests = installedResult;
                return true;
            }

            // When both exist, a new list is built with installed requests ahead of execution
            // requests.
            var merged = new List<DynamicScaleRequest>(installedResult.Count + executionResult.Count);
            merged.AddRange(installedResult);
            merged.AddRange(executionResult);
            requests = merged;
            return true;
        }

        /// <summary>注册当前持有者的 Aura 视觉接收者，使扩展接口覆盖视觉系统常驻监听之前的 Aura。</summary>
        public static void RegisterAuraReceiver(object handlerKey, IDynamicScaleReceiver receiver)
        {
            if (handlerKey == null || receiver == null)
            {
                return;
            }

            if (!AuraReceivers.TryGetValue(handlerKey, out var receivers))
            {
                receivers = new List<IDynamicScaleReceiver>();
                AuraReceivers[handlerKey] = receivers;
            }

            // The list holds each receiver once, but the replay below still runs on a repeated
            // registration, so the same receiver gets the stored requests again.
            if (!receivers.Contains(receiver))
            {
                receivers.Add(receiver);
            }

            // Replays every installed aura request in stored order, so a receiver that appears
            // after the requests were installed catches up.
            if (!InstalledAuraScaleRequests.TryGetValue(handlerKey, out var requests))
            {
                return;
            }

            for (int i = 0; i < requests.Count; i++)
            {
                receiver.ApplyDynamicScale(requests[i]);
            }
        }

        public static void UnregisterAuraReceiver(object handlerKey, IDynamicScaleReceiver receiver)
        {
            if (handlerKey == null || receiver == null)
            {
                return;
            }

            if (!AuraReceivers.TryGetValue(handlerKey, out var receivers))
            {
                return;
            }

            receivers.Remove(receiver);
            // Empty lists are removed so the handler key does not linger in the map.
            if (receivers.Count == 0)
            {
                AuraReceivers.Remove(handlerKey);
            }
        }

        public static void ApplyAuraScaleRequest(
            AbilityHandler.AbilityExecutionToken executionToken,
            DynamicScaleRequest request)
        {
            // Requires a current token but, unlike the installed path, stores nothing; only
            // receivers registered at this moment see the request.
            if (executionToken == null || !executionToken.IsCurrent)
            {
                return;
            }

            if (!AuraReceivers.TryGetValue(executionToken.HandlerKey, out var receivers))
            {
                return;
            }

            for (int i = 0; i < receivers.Count; i++)
            {
                receivers[i]?.ApplyDynamicScale(request);
            }
        }

        public static void ClearInstalledScaleRequest(object handlerKey, DynamicScaleToken token)
        {
            if (handlerKey == null)
            {
                return;
            }

            // One token is cleared from every installed channel: projectile and aura requests, the
            // hit-box buckets, and finally each registered aura receiver.
            ClearInstalledRequest(InstalledProjectileScaleRequests, handlerKey, token);
            ClearInstalledRequest(InstalledAuraScaleRequests, handlerKey, token);

            // The hit-box state is dropped only when this token was actually present and both
            // buckets are now empty; otherwise the entry stays.
            if (InstalledDamageHitBoxStates.TryGetValue(handlerKey, out var state) &&
                state.Clear(token) &&
                state.Self.Stack.Count == 0 &&
                state.Target.Stack.Count == 0)
            {
                InstalledDamageHitBoxStates.Remove(handlerKey);
            }

            if (!AuraReceivers.TryGetValue(handlerKey, out var receivers))
            {
                return;
            }

            for (int i = 0; i < receivers.Count; i++)
            {
                receivers[i]?.ClearDynamicScale(token);
            }
        }

        private static void ClearInstalledRequest(
            Dictionary<object, List<DynamicScaleRequest>> requestMap,
            object handlerKey,
            DynamicScaleToken token)
        {
            if (!requestMap.TryGetValue(handlerKey, out var requests))
            {
                return;
            }

            // Iterates backwards so RemoveAt does not shift items not yet visited; every request
            // with the token is removed, not just the first.
            for (int i = requests.Count - 1; i >= 0; i--)
            {
                var candidate = requests[i];
                if (!candidate.Token.Equals(token))
                {
                    continue;
                }

                requests.RemoveAt(i);
            }

            if (requests.Count == 0)
            {
                requestMap.Remove(handlerKey);
            }
        }

        /// <summary>
        /// Drops only execution-scoped hit-box and projectile data and needs a current token;
        /// installed entries and aura receivers are untouched.
        /// </summary>
        public static void ClearExecution(AbilityHandler.AbilityExecutionToken executionToken)
        {
            if (!ExecutionKey.TryCreate(executionToken, out var key))
            {
                return;
            }

            DamageHitBoxStates.Remove(key);
            ProjectileScaleRequests.Remove(key);
        }

        /// <summary>
        /// Builds the key directly without the IsCurrent check, so it can clear an execution whose
        /// token is no longer current.
        /// </summary>
        internal static void ClearExecution(object handlerKey, int lifecycleVersion, int executionEpoch)
        {
            var key = new ExecutionKey(handlerKey, lifecycleVersion, executionEpoch);
            DamageHitBoxStates.Remove(key);
            ProjectileScaleRequests.Remove(key);
        }

        /// <summary>
        /// Wipes every map, including registered receivers and installed requests.
        /// </summary>
        public static void ClearAll()
        {
            DamageHitBoxStates.Clear();
            ProjectileScaleRequests.Clear();
            AuraReceivers.Clear();
            InstalledDamageHitBoxStates.Clear();
            InstalledProjectileScaleRequests.Clear();
            InstalledAuraScaleRequests.Clear();
        }

        private static bool TryComposeDamageHitBoxScale(
            DamageHitBoxScaleState state,
            DynamicScaleDamageHitBoxTargets target,
            ref float scale,
            ref bool scaleOffset)
        {
            // Any query with the Self bit reads the Self bucket, including a combined Self and
            // Target query; only a query without that bit reads Target.
            var bucket = (target & DynamicScaleDamageHitBoxTargets.Self) != 0 ? state.Self : state.Target;
            // An empty stack contributes nothing and leaves scale and offset as they were.
            if (bucket.Stack.Count == 0)
            {
                return false;
            }

            scale *= bucket.Stack.EffectiveScale;
            scaleOffset = bucket.ScaleOffset;
            return true;
        }

        /// <summary>
        /// Identifies one execution. handlerKey is compared by reference, so two distinct handler
        /// objects never match even if they are equal by value.
        /// </summary>
        private readonly struct ExecutionKey : System.IEquatable<ExecutionKey>
        {
            private readonly object handlerKey;
            private readonly int lifecycleVersion;
            private readonly int executionEpoch;

            public ExecutionKey(object handlerKey, int lifecycleVersion, int executionEpoch)
            {
                this.handlerKey = handlerKey;
                this.lifecycleVersion = lifecycleVersion;
                this.executionEpoch = executionEpoch;
            }

            /// <summary>
            /// Returns false with a default key for a null or stale token; every execution-scoped
            /// operation except the internal ClearExecution goes through this gate.
            /// </summary>
            public static bool TryCreate(AbilityHandler.AbilityExecutionToken token, out ExecutionKey key)
            {
                if (token == null || !token.IsCurrent)
                {
                    key = default;
                    return false;
                }

                key = new ExecutionKey(token.HandlerKey, token.LifecycleVersion, token.ExecutionEpoch);
                return true;
            }

            public bool Equals(ExecutionKey other) =>
                handlerKey == other.handlerKey &&
                lifecycleVersion == other.lifecycleVersion &&
                executionEpoch == other.executionEpoch;

            public override bool Equals(object obj) => obj is ExecutionKey key && Equals(key);

            public override int GetHashCode()
            {
                unchecked
                {
                    int hash = handlerKey != null ? handlerKey.GetHashCode() : 0;
                    // unchecked lets the multiplication wrap on overflow instead of throwing.
                    hash = hash * 397 ^ lifecycleVersion;
                    return hash * 397 ^ executionEpoch;
                }
            }
        }

        /// <summary>
        /// One hit-box side: a token stack that supplies EffectiveScale, and a single ScaleOffset
        /// flag where the most recent Set wins regardless of token.
        /// </summary>
        private sealed class ScaleBucket
        {
            public readonly DynamicScaleTokenStack Stack = new DynamicScaleTokenStack();
            public bool ScaleOffset = true;

            public void Set(DynamicScaleToken token, float scale, bool scaleOffset)
            {
                Stack.Set(token, scale);
                ScaleOffset = scaleOffset;
            }

            public bool Clear(DynamicScaleToken token)
            {
                var removed = Stack.Clear(token);
                if (Stack.Count == 0)
                {
                    // The flag goes back to the neutral default once no token remains, so a
                    // cleared bucket does not carry a stale offset setting.
                    ScaleOffset = true;
                }

                return removed;
            }
        }

        private sealed class DamageHitBoxScaleState
        {
            public readonly ScaleBucket Self = new ScaleBucket();
            public readonly ScaleBucket Target = new ScaleBucket();

            public bool Clear(DynamicScaleToken token)
            {
                // Non-short-circuit | clears the token from both buckets even when Self already
                // removed it.
                return Self.Clear(token) | Target.Clear(token);
            }
        }
    }
}
