/*
 * Holds one entity's tuning as a Unity asset created from the editor menu: spawn settings, aggro
 * and close-range distances, spawn effect and audio, name color, cards, directly installed
 * abilities and summon settings. The setters are private, so values come from the serialized
 * asset, and EntityBase reads the name color, cards and abilities when it starts up.
 */
using System.Collections.Generic;
using DALROVO.AbilitySystem;
using DALROVO.Summon;
using UnityEngine;

namespace DALROVO.FSMSystem
{
    [CreateAssetMenu(fileName = "newEntityData", menuName = "POB/Entity Data/Base Entity Data")]
    public class BaseEntityData : EntityData
    {
        [field: SerializeField] public EntitySpawnType SpawnType { get; private set; }
        [field: SerializeField] public MinMaxInt RoomRange { get; private set; }
        [field: SerializeField] public bool CircleCheck { get; private set; } = false;
        [field: SerializeField] public bool AgroCheckThroughWall { get; private set; }
        [field: SerializeField] public float MinAgroDistance { get; private set; } = 12f;
        [field: SerializeField] public float MaxAgroDistance { get; private set; } = 20f;
        [field: SerializeField] public float CloseRangeActionDistance { get; private set; } = 3f;
        [field: SerializeField] public float BackAgroDistance { get; private set; } = 20f;
        [field: SerializeField] public GameObject SpawnEffect { get; private set; }
        [field: SerializeField] public AudioInfo SpawnAudioInfo { get; private set; }
        [field: SerializeField] public Color NameColor { get; private set; } = Color.white;
        /// <summary>
        /// EntityBase.InitAbility fires one AddCardEvent per card here, after the AbilityData
        /// handlers are installed; an empty set skips only the card step.
        /// </summary>
        [field: SerializeField] public HashSet<CardDataSO> CardData { get; private set; } = new();
        /// <summary>
        /// Null entries are skipped with a warning by EntityBase instead of stopping the install.
        /// </summary>
        [field: SerializeField] public List<AbilityDataSO> AbilityData { get; private set; } = new();

        [field: Header("召唤物配置")]
        [field: SerializeField]
        [field: Tooltip("召唤物行为配置（仅当 EntityType 为 Summon 时生效）")]
        public SummonSettings SummonSettings { get; private set; } = new SummonSettings();
    }
}
