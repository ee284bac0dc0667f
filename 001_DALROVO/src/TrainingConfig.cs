/*
 * ScriptableObject asset holding training-mode tuning: the area where enemies spawn, the
 * auto-clear threshold, and the string keys for training menu labels. CreateAssetMenu lets an
 * instance be created from the editor's asset menu, and the class derives from
 * ConfigInitSingleton. GetRandomSpawnPosition is the only method. It turns the two ranges and the
 * fixed height into a random point on a horizontal rectangle.
 */
using UnityEngine;

namespace DALROVO
{
    [CreateAssetMenu(fileName = "TrainingConfig", menuName = "POB/Training/TrainingConfig")]
    public class TrainingConfig : ConfigInitSingleton<TrainingConfig>
    {
        /// <summary>
        /// Has no initializer, so a newly created asset spawns at height 0 until this is set.
        /// </summary>
        [field: SerializeField] [field: Tooltip("固定 Y 高度")]
        public float SpawnY { get; private set; } 
        
        /// <summary>
        /// Stored as a Vector2 used as (min, max). GetRandomSpawnPosition passes x as the lower
        /// bound and y as the upper bound.
        /// </summary>
        [field: Header("生成范围")]
        [field: SerializeField] [field: Tooltip("X 轴生成范围 (min, max)")]
        public Vector2 SpawnRangeX { get; private set; } = new Vector2(-5f, 5f);

        [field: SerializeField] [field: Tooltip("Z 轴生成范围 (min, max)")]
        public Vector2 SpawnRangeZ { get; private set; } = new Vector2(-5f, 5f);
        /// <summary>
        /// Defaults to 10 summons between automatic body clears.
        /// </summary>
        [field: Header("自动清理")]
        [field: SerializeField] [field: Tooltip("每召唤多少次敌人后自动清除尸体，0 表示禁用")]
        public int AutoClearBodiesThreshold { get; private set; } = 10;
        /// <summary>
        /// Field initializers only seed new assets. Once an asset is saved, its serialized values
        /// take their place.
        /// </summary>
        [field: Header("本地化 Key")]
        [field: SerializeField] public string WeaponsKey { get; private set; } = "Weapons";
        [field: SerializeField] public string CardsKey { get; private set; } = "Cards";
        [field: SerializeField] public string RelicsKey { get; private set; } = "Relics";
        [field: SerializeField] public string EnemiesKey { get; private set; } = "Enemies";
        [field: SerializeField] public string KeepsakesKey { get; private set; } = "Keepsakes";
        [field: SerializeField] public string ClearCardsKey { get; private set; } = "ClearCards";
        /// <summary>
        /// Unlike most keys, this default and ResetDummiesKey contain underscores. Key lookups
        /// compare exact strings, so these must match the table entries as written.
        /// </summary>
        [field: SerializeField] public string ClearRelicsKey { get; private set; } = "Clear_Relics";
        [field: SerializeField] public string ClearBuffsKey { get; private set; } = "ClearBuffs";
        [field: SerializeField] public string ClearEnemiesKey { get; private set; } = "ClearEnemies";
        [field: SerializeField] public string ResetDummiesKey { get; private set; } = "Reset_Dummies";
        [field: SerializeField] public string ClearBodiesKey { get; private set; } = "ClearBodies";
        [field: SerializeField] public string HealKey { get; private set; } = "Heal";
        [field: SerializeField] public string AddCoinsKey { get; private set; } = "AddCoins";
        [field: SerializeField] public string DpsPanelKey { get; private set; } = "DpsPanel";
        [field: SerializeField] public string LeaveKey { get; private set; } = "Leave";
        [field: SerializeField] public string ModPanelKey { get; private set; } = "ModPanel";
        [field: SerializeField] public string EnemyKey { get; private set; } = "Enemy";
        [field: SerializeField] public string FriendlyKey { get; private set; } = "Friendly";
        [field: SerializeField] public string SummonKey { get; private set; } = "Summon";

        /// <summary>
        /// Random here is UnityEngine.Random, because System is not imported. Its float Range is
        /// inclusive of both ends.
        /// </summary>
        public Vector3 GetRandomSpawnPosition()
        {
            float randomX = Random.Range(SpawnRangeX.x, SpawnRangeX.y);
            float randomZ = Random.Range(SpawnRangeZ.x, SpawnRangeZ.y);
            // With the default ranges, X and Z each fall in [-5, 5]. A result might be (2.3,
            // SpawnY, -4.1).
            return new Vector3(randomX, SpawnY, randomZ);
        }
    }
}
