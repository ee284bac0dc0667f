/*
 * Defines serializable weapon configuration: per-attack records, generic per-state attack lists,
 * and small value types for feedback, magazine state and parry arcs. WeaponComponentData<T> maps
 * each WeaponStateType to a DataInfo list of T entries. InitializeAttackData reshapes that map to
 * a given state set and attack count and then renames every entry. GetCurrentData picks one entry
 * by state and index, with fallbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DALROVO.CoreSystem;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace DALROVO.Weapons
{
    /// <summary>
    /// Base record for one attack; its name is written only through SetAttackName.
    /// </summary>
    [Serializable]
    public class AttackData
    {
        [SerializeField] private string name;

        public void SetAttackName(string newName)
        {
            name = newName;
        }
    }

    /// <summary>
    /// Non-generic base, so components with different T can be handled through one type; its
    /// virtual members do nothing, and TransitionData returns false.
    /// </summary>
    [Serializable]
    public abstract class WeaponComponentData
    {
        public abstract Type GetDependencyType();
        public virtual void SetAttackDataNames() { }

        public virtual void InitializeAttackData(
            int numberOfAttacks,
            HashSet<WeaponStateType> stateType)
        {
        }
        
        public virtual bool TransitionData() => false;
    }

    [Serializable]
    public abstract class WeaponComponentData<T> : WeaponComponentData where T : AttackData
    {
        /// <summary>
        /// When true, GetCurrentData skips the per-state lists and always returns allData.
        /// </summary>
        [SerializeField] protected bool repeatAllData = false;

        [Serializable]
        public class DataInfo
        {
            /// <summary>
            /// With RepeatData set, InitializeAttackData trims the list to one entry and
            /// GetCurrentData always reads index 0.
            /// </summary>
            [field: SerializeField]
            [field:Tooltip("If true, data is repeated for multiple attacks")]
            public bool RepeatData { get; private set; } = true;
            [field:SerializeField] public List<T> AttackData { get; private set; }= new List<T>();
        }

        [SerializeField] protected T allData = Activator.CreateInstance<T>();
        /// <summary>
        /// Example: a state with 3 entries and RepeatData false returns entry 1 for index 1, and
        /// entry 0 for index 5 because 5 is out of range.
        /// </summary>
        public T GetCurrentData(WeaponStateType stateType, int index)
        {
            if (repeatAllData)
                return allData;

            // A missing state, or one whose list is null or empty, drops to the fallback below;
            // the warning is logged only when the state exists.
            if (data.TryGetValue(stateType, out var info))
            {
                if (info?.AttackData is { Count: > 0 })
                {
                    if (index >= info.AttackData.Count || info.RepeatData)
                        index = 0;

                    return info.AttackData[index];
                }

                Debug.LogWarning($"No attack data available for {stateType}. Returning the first available data.");
            }

            // Fallback takes index 0 of the first non-empty list, in dictionary enumeration order.
            foreach (var dataInfo in data.Values)
            {
                if (dataInfo?.AttackData is { Count: > 0 })
                    return dataInfo.AttackData[0];
            }

            // Reached only when no state holds any entry.
            throw new InvalidOperationException(
                $"No attack data is configured for {typeof(T).Name}.");
        }
        [SerializeField] protected Dictionary<WeaponStateType, DataInfo> data = new();
        public Dictionary<WeaponStateType, DataInfo> GetAllData() => data;

        public override void SetAttackDataNames()
        {
            // Recreates allData if it was cleared, so it can be named.
            if (allData == null)
                allData = Activator.CreateInstance<T>();

            allData.SetAttackName("AllData");

            // Names follow list position, so index 0 becomes "Attack 1"; renaming after every
            // resize keeps names in step.
            foreach (var pair in data)
                for (var i = 0; i < pair.Value.AttackData.Count; i++)
                    pair.Value.AttackData[i].SetAttackName($"Attack {i + 1}");
        }

        public override bool TransitionData() => false;

        /// <summary>
        /// Afterwards the keys equal stateTypes, and each list holds one entry for repeating states
        /// or numberOfAttacks entries otherwise.
        /// </summary>
        public override void InitializeAttackData(
            int numberOfAttacks,
            HashSet<WeaponStateType> stateTypes)
        {
            data ??= new Dictionary<WeaponStateType, DataInfo>();

            // Keys are copied with ToList first, because removing from a dictionary while
            // enumerating it throws.
            foreach (var key in data.Keys
                         .Where(key => !stateTypes.Contains(key))
                         .ToList())
            {
                data.Remove(key);
            }

            foreach (var stateType in stateTypes)
            {
                // Existing states keep their lists; only new states get a fresh DataInfo, whose
                // RepeatData starts true.
                data.TryAdd(stateType, new DataInfo());

                // Example: a repeating state with 3 entries keeps only the first, and one with no
                // entries gets one new instance.
                if (data[stateType].RepeatData)
                {
                    if (data[stateType].AttackData.Count > 1)
                    {
                        data[stateType]
                            .AttackData
                            .RemoveRange(1, data[stateType].AttackData.Count - 1);
                    }
                    else if (data[stateType].AttackData.Count == 0)
                    {
                        data[stateType].AttackData.Add(
                            Activator.CreateInstance(typeof(T)) as T);
                    }

                    continue;
                }

                // Example: numberOfAttacks 4 with 2 existing entries adds 2; with 5 existing
                // entries the loop adds none and RemoveRange(4, 1) drops the last.
                var current = data[stateType].AttackData.Count;

                for (var i = current; i < numberOfAttacks; i++)
                {
                    data[stateType].AttackData.Add(
                        Activator.CreateInstance(typeof(T)) as T);
                }

                if (current > numberOfAttacks)
                {
                    data[stateType].AttackData.RemoveRange(
                        numberOfAttacks,
                        current - numberOfAttacks);
                }
            }

            SetAttackDataNames();
        }
    }
    [Serializable]
    public struct FeedBacks
    {
        [field:SerializeField] public GameObject Particle { get; private set; }
        [field:SerializeField] public Vector2 ParticlesOffset { get; private set; }
        [field:SerializeField] public bool NoRotation { get; private set; }
        [field:SerializeField] public bool FlipByDirection { get; private set; }
        [field:SerializeField] public bool AsChild { get; private set; }
        [field:SerializeField] public AudioInfo AudioInfo { get; private set; }
        [field:SerializeField] public CameraShakeConfig ShakeConfig { get; private set; }

        /// <summary>
        /// Returns a copy with only Particle replaced; the struct it is called on is unchanged.
        /// </summary>
        public FeedBacks WithParticle(GameObject particle)
        {
            return new FeedBacks
            {
                Particle = particle,
                ParticlesOffset = ParticlesOffset,
                NoRotation = NoRotation,
                FlipByDirection = FlipByDirection,
                AsChild = AsChild,
                AudioInfo = AudioInfo,
                ShakeConfig = ShakeConfig 
            };
        }
    }

    [Serializable]
    public struct MagazineInfo
    {
        [field:SerializeField] public int CurrentMagazine { get; private set; } 
        [field:SerializeField] public int MaxMagazine { get; private set; }
        [field:SerializeField] public float ReloadTime { get; private set; } 
        [field:SerializeField] public bool IsReloading { get; private set; }

        /// <summary>
        /// Mutates this struct in place; if called on a copy, such as one read from a property, the
        /// change stays in that copy.
        /// </summary>
        public void SetData(int currentMagazine, int maxMagazine, float reloadTime, bool isReloading)
        {
            CurrentMagazine = currentMagazine;
            MaxMagazine = maxMagazine;
            ReloadTime = reloadTime;
            IsReloading = isReloading;
        }
    }
    [Serializable]
    public struct ParryDirection
    {
        [Range(-180f, 180f)]
        public float MinAngle;
        
        [Range(-180f, 180f)]
        public float MaxAngle;

        /// <summary>
        /// Bounds are degrees from -180 to 180, with both ends inclusive.
        /// </summary>
        public bool IsBetween(float angle)
        {
            if (MaxAngle > MinAngle)
                return angle >= MinAngle && angle <= MaxAngle;

            // Arc that wraps across ±180: Min 150 and Max -150 accept 170 and -170 but reject 0.
            // Equal bounds also land here, so Min = Max = 0 accepts every angle from -180 to 180.
            return (angle >= MinAngle && angle <= 180f) || (angle <= MaxAngle && angle >= -180f);
        }
    }
}
