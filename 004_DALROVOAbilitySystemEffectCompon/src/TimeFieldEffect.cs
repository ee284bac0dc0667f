/*
 * Spawns a circular time-field zone at the resolved target's damage position and hands it the
 * configured radius, speed, recovery time, target policy, layers and lifetime. The zone object
 * comes from the pool when a prefab and an AssetsManager exist, from Instantiate when only the
 * prefab exists, or is a bare GameObject otherwise. A TimeFieldZone is added if missing. Each
 * spawned zone is tagged with a ZoneOwner that points back to this effect and forgets it when
 * disabled. On removal, only zones that are still active and still owned by this effect are
 * despawned.
 */
using System.Collections.Generic;
using DALROVO.AbilitySystem;
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [System.Serializable]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Environment,
        "范围时场",
        "在指定位置生成圆形时缓/时停范围，对进入范围的目标施加局部时间倍率。",
        "默认影响敌人、所有投射物、环境动画/特效，不影响玩家本体。TargetSpeed 为 0 时局部时停，0 到 1 为时缓。TargetPolicy 是策划可配置开关，玩家本体、召唤物等范围需要显式勾选。")]
    [MovedFrom(true, null, "POB.Runtime")]
    public class TimeFieldEffectData : EffectComponentData<TimeFieldEffect>
    {
        /// <summary>
        /// Optional; with no prefab a bare GameObject is created and TimeFieldZone is added to it
        /// at runtime.
        /// </summary>
        [field: SerializeField] public GameObject FieldPrefab { get; private set; }
        [field: SerializeField] public float Radius { get; private set; } = 4f;
        [field: SerializeField] public float Duration { get; private set; } = 5f;
        [field: SerializeField] public float TargetSpeed { get; private set; } = 0.2f;
        [field: SerializeField] public float RecoveryDuration { get; private set; } = 0.3f;
        /// <summary>
        /// A value of -1 sets every bit, so all layers are included by default.
        /// </summary>
        [field: SerializeField] public LayerMask TargetLayers { get; private set; } = new LayerMask { value = -1 };
        [field: SerializeField] public TimeFieldTargetPolicy TargetPolicy { get; private set; } = TimeFieldTargetPolicy.Default;
        [field: SerializeField] public FeedBacksInfo StartFeedback { get; private set; }
    }

    [MovedFrom(true, null, "POB.Runtime")]
    public class TimeFieldEffect : EffectComponent<TimeFieldEffectData>
    {
        /// <summary>
        /// Collects every zone spawned since the last OnRemove; entries may already be despawned or
        /// reused by the time OnRemove walks them.
        /// </summary>
        private readonly List<TimeFieldZone> activeZones = new List<TimeFieldZone>();

        public override void ExecuteEffect(Core target)
        {
            // Falls back from the resolved target, to the passed target, to this effect's own
            // core; stops if none of them exists.
            Core targetCore = ResolveTarget(target) ?? target ?? core;
            if (!targetCore) return;

            GameObject zoneObject = SpawnZoneObject(targetCore.DamagePosition, out bool usePoolReturn);
            if (!zoneObject) return;

            // A prefab need not carry TimeFieldZone, so one is added when absent.
            TimeFieldZone zone = zoneObject.GetComponent<TimeFieldZone>();
            if (!zone)
            {
                zone = zoneObject.AddComponent<TimeFieldZone>();
            }

            // usePoolReturn is forwarded as set by SpawnZoneObject, so the zone learns whether it
            // came from the pool.
            zone.Configure(
                data.Radius,
                data.TargetSpeed,
                data.RecoveryDuration,
                data.TargetPolicy,
                data.TargetLayers,
                data.Duration,
                usePoolReturn);
            activeZones.Add(zone);
            ZoneOwner owner = zoneObject.GetComponent<ZoneOwner>();
            if (!owner)
            {
                owner = zoneObject.AddComponent<ZoneOwner>();
            }

            // Set on every spawn, so a pooled object reused by this effect is re-tagged with this
            // effect.
            owner.Owner = this;
            POBAssetsUtilities.FeedBack(data.StartFeedback, targetCore, targetCore.DamagePosition);
        }

        public override void DrawEffectGizmos(Core target)
        {
            Core targetCore = ResolveTarget(target) ?? target ?? core;
            if (!targetCore) return;

            Gizmos.color = Color.cyan;
            Gizmos.DrawWireSphere(targetCore.DamagePosition, data.Radius);
        }

        public override void OnRemove()
        {
            for (int i = activeZones.Count - 1; i >= 0; i--)
            {
                TimeFieldZone zone = activeZones[i];
                // Inactive zones are skipped, since a pooled zone already returned may have been
                // reused by someone else. Zones no longer owned by this effect are skipped too.
                ZoneOwner owner = zone ? zone.GetComponent<ZoneOwner>() : null;
                if (zone && zone.gameObject.activeInHierarchy && owner && owner.Owner == this)
                {
                    zone.ClearAndDespawn();
                }
            }

            // The list is emptied even for skipped zones, so no references to reused or destroyed
            // zones remain.
            activeZones.Clear();
            base.OnRemove();
        }

        /// <summary>
        /// Picks the spawn path: pooled Spawn (usePoolReturn true), plain Instantiate, or a new
        /// empty GameObject placed at the position (both false).
        /// </summary>
        private GameObject SpawnZoneObject(Vector3 position, out bool usePoolReturn)
        {
            usePoolReturn = false;
            if (data.FieldPrefab)
            {
                if (AssetsManager.Instance != null)
                {
                    usePoolReturn = true;
                    return AssetsManager.Spawn<GameObject>(data.FieldPrefab, position, Quaternion.identity, PoolType.Generic);
                }

                return Object.Instantiate(data.FieldPrefab, position, Quaternion.identity);
            }

            return new GameObject("TimeFieldZone")
            {
                transform = { position = position }
            };
        }

        /// <summary>
        /// Marks which TimeFieldEffect spawned a zone; OnRemove compares it against this before
        /// despawning.
        /// </summary>
        private sealed class ZoneOwner : MonoBehaviour
        {
            [System.NonSerialized] public TimeFieldEffect Owner;

            /// <summary>
            /// Clearing on disable means a deactivated or pooled zone no longer matches the effect
            /// that spawned it.
            /// </summary>
            private void OnDisable()
            {
                Owner = null;
            }
        }
    }
}
