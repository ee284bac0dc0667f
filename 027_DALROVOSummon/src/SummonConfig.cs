/*
 * Holds project-wide summon settings: default SummonSettings, a global summon cap, the default
 * pathfinding choice and two test prefabs. Current loads the asset named SummonConfig from
 * Resources on first use and caches it statically. If no such asset exists, it logs a warning and
 * creates an in-memory instance carrying the field defaults: cap 50, pathfinding on and no
 * prefabs.
 */
using DALROVO.CoreSystem.StatsSystem;
using UnityEngine;

namespace DALROVO.Summon
{
    [CreateAssetMenu(
        fileName = "SummonConfig",
        menuName = "DALROVO/Summon/Summon Config"
    )]
    public class SummonConfig : ConfigBase
    {
        private static SummonConfig _current;

        [SerializeField]
        private SummonSettings defaultSettings = new SummonSettings();

        [SerializeField]
        [Tooltip("场景中所有召唤物的总数上限，0 表示不限制")]
        private int globalMaxSummonCount = 50;

        [SerializeField]
        [Tooltip("召唤物默认是否使用 A* 寻路")]
        private bool defaultUsePathfinding = true;

        [SerializeField]
        [Tooltip("用于编辑器工具和调试验证的测试 Prefab")]
        private GameObject floatingTestPrefab;

        [SerializeField]
        [Tooltip("基于 Robot2 的远程攻击型漂浮召唤物")]
        private GameObject floatingTestPrefabR2;

        public static SummonConfig Current
        {
            get
            {
                // Unity's overloaded null check also treats a destroyed cached asset as null, so
                // it gets reloaded.
                if (_current == null)
                {
                    _current = Resources.Load<SummonConfig>("SummonConfig");
                    if (_current == null)
                    {
                        Debug.LogWarning("[SummonConfig] 未找到 SummonConfig，使用默认值");
                        _current = CreateInstance<SummonConfig>();
                    }
                }
                return _current;
            }
        }

        public SummonSettings DefaultSettings => defaultSettings;
        public int GlobalMaxSummonCount => globalMaxSummonCount;
        public bool DefaultUsePathfinding => defaultUsePathfinding;
        public GameObject FloatingTestPrefab => floatingTestPrefab;
        public GameObject FloatingTestPrefabR2 => floatingTestPrefabR2;

    }
}
