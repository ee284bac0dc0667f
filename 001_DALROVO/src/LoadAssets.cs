/*
 * Holds startup asset references and runtime tuning for loading, pooling and fullscreen effects as
 * a config asset singleton. Addressable references and labels name what gets loaded. Cache sizes
 * and LRU values govern the object pools. The ScreenShatter fields supply its materials and
 * default mode. The fullscreen effects' global shader floats are zeroed before the first scene
 * loads, again in InitializeCurrent, and whenever SetAllFeatureActive turns the effects off. Each
 * of the four pool-type queries builds a HashSet from its list on first use and answers from that
 * set afterwards.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering.Universal;
using System.Collections.Generic;
using System.Linq;

namespace DALROVO
{
    [CreateAssetMenu(fileName = "LoadAssets", menuName = "POB/ConfigData/LoadAssets")]
    public class LoadAssets : ConfigLoadSingleton<LoadAssets>
    {
        [field: SerializeField] public bool EnableProfiler { get; private set; }
        [field: SerializeField] public AssetReferenceT<ConfigBase>[] BaseConfigs { get; private set; }
        [field: SerializeField] public Dictionary<string, string> AllEntityPrefabNames { get; private set; } = new();
        [field: SerializeField] public HashSet<string> AllTalentID { get; private set; } = new();

        [field: SerializeField] public AssetReferenceT<GameObject>[] Managers { get; private set; }

        [field: SerializeField] public AssetReferenceT<GameObject>[] Player { get; private set; }

        [field: SerializeField] public AssetReferenceT<GameObject>[] Vision { get; private set; }
        [field: SerializeField] public AssetReferenceT<GameObject> StartScene { get; private set; }
        [field: SerializeField] public GameObject StartPanelPrefab { get; private set; }


        [field: SerializeField] public UniversalRendererData RendererData { get; private set; }   // 只用于关闭/开启特效
        [field: SerializeField] public string CatBarAssetsLabel { get; private set; }               // 菜单资源加载标签
        [field: SerializeField] public string QuestConfigLabel { get; private set; } = "QuestConfig"; // 任务配置资源标签

        [field: SerializeField] public string BuffLabel { get; private set; }                        // Buff/技能配置 Addressables 标签
        [field: SerializeField] public string TalentLabel { get; private set; }                      // 天赋配置 Addressables 标签
        [field: SerializeField] public string ArchiveEntryLabel { get; private set; } = "ArchiveEntry"; // 档案条目 Addressables 标签

        // ——————————— Renderer Feature 引用 ———————————
        [field: Header("Renderer Features")]
        [field: SerializeField] public ScriptableRendererFeature SSAOFeature { get; private set; }        // AO
        [field: SerializeField] public ScriptableRendererFeature VoroniFeature { get; private set; }       // Chaos
        [field: SerializeField] public ScriptableRendererFeature ShockWaveFeature { get; private set; }     // ShockWave
        [field: SerializeField] public ScriptableRendererFeature TransitionFeature { get; private set; }    // Transition
        [field: SerializeField] public ScriptableRendererFeature ScreenShatterFeature { get; private set; } // ScreenShatter

        /// <summary>
        /// Each cache is built from its matching serialized list on the first query and is not
        /// rebuilt, so edits to a list after its first query are not reflected.
        /// </summary>
        HashSet<RoomType> _keepTypesCache;
        HashSet<EntityType> _keepEntityCache;
        HashSet<PoolType> _evictableCache;
        HashSet<PoolType> _resetExcludedCache;

        [field: SerializeField, Tooltip("房间缓存最大容量")] public int RoomCacheSize { get; private set; } = 8;
        [field: SerializeField, Tooltip("实体缓存最大容量")] public int EntityCacheSize { get; private set; } = 8;
        [field: SerializeField, Tooltip("音频缓存最大容量")] public int AudioCacheSize { get; private set; } = 6;
        [field: SerializeField, Tooltip("无尽模式实体缓存容量（动态切换）")] public int EndlessEntityCacheSize { get; private set; } = 30;

        // 池 LRU 容量控制
        [field: SerializeField] public int PoolMaxCount { get; private set; } = 300;
        [field: SerializeField] public int PoolEvictBatch { get; private set; } = 3;
        [field: SerializeField, Tooltip("池对象最小存活时间（秒），在此时间内使用过的池不会被驱逐")] public float PoolMinAgeBeforeEviction { get; private set; } = 5f;
        [field: SerializeField, Tooltip("池对象最大存活时间（秒），超过此时间未使用的池会被驱逐（即使未满）")] public float PoolMaxAgeBeforeEviction { get; private set; } = 60f;
        [field: SerializeField, Tooltip("被缓存淘汰时保留实例（不销毁）的房间类型")] public List<RoomType> KeepInPoolRoomTypes { get; private set; } = new();
        [field: SerializeField, Tooltip("被缓存淘汰时保留实例（不销毁）的 Entity 类型")] public List<EntityType> KeepInPoolEntityTypes { get; private set; } = new();
        [field: SerializeField, Tooltip("LRU 可驱逐的 PoolType（黑名单，只有这些池会被自动销毁）")] public List<PoolType> EvictablePoolTypes { get; private set; } = new();
        [field: SerializeField, Tooltip("ExitRoom 时不回收的 PoolType（白名单，用于无尽模式等场景保留房间）")] public List<PoolType> ResetExcludedPoolTypes { get; private set; } = new() { PoolType.Room };

        // ==================== ScreenShatter 运行时状态控制 ====================
        [field: Header("ScreenShatter")]
        [field: SerializeField] public Material ScreenShatterLegacyMaterial { get; private set; }
        [field: SerializeField] public Material ScreenShatterSlashMaterial { get; private set; }
        [field: SerializeField] public ScreenShatterMode ScreenShatterModeDefault { get; private set; }

        /// <summary>
        /// Runs the same shader-global reset as the before-scene-load hook, this time when the
        /// config is initialized.
        /// </summary>
        public override void InitializeCurrent()
        {
            ResetRuntimeFullscreenFeatureState();
        }

        /// <summary>
        /// Unity invokes this static method once at startup, before the first scene loads, so it
        /// needs no config instance.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void ResetRuntimeFullscreenFeatureStateBeforeSceneLoad()
        {
            ResetRuntimeFullscreenFeatureState();
        }

        public void SetAllFeatureActive(bool active)  // 全屏特效 需要传进内置管线RenderGraph做一个Pass 排在UberPost后面 避免其他RendererFeature覆盖后处理
        {
            // The globals are zeroed before the features are switched off, so a later re-enable
            // starts from zero values. Enabling leaves the current values as they are.
            if (!active)
                ResetRuntimeFullscreenFeatureState();

            // SSAOFeature is not affected here; only these four features are toggled.
            VoroniFeature.SetActive(active);
            ShockWaveFeature.SetActive(active);
            TransitionFeature.SetActive(active);
            ScreenShatterFeature.SetActive(active);
        }

        /// <summary>
        /// Sets each listed global shader float to 0 through its ShaderID property id. Because the
        /// values are global, every material reading them sees the reset, whichever feature is
        /// active.
        /// </summary>
        public static void ResetRuntimeFullscreenFeatureState()
        {
            Shader.SetGlobalFloat(ShaderID.FullScreenIntensity, 0f);
            Shader.SetGlobalFloat(ShaderID.TransitionSlider, 0f);
            Shader.SetGlobalFloat(ShaderID.TransitionFeatureActive, 0f);
            Shader.SetGlobalFloat(ShaderID.Radius, 0f);
            Shader.SetGlobalFloat(ShaderID.Size, 0f);
            Shader.SetGlobalFloat(ShaderID.Mag, 0f);
            Shader.SetGlobalFloat(ShaderID.ShatterAmount, 0f);
            Shader.SetGlobalFloat(ShaderID.ChunkFallSpeed, 0f);
            Shader.SetGlobalFloat(ShaderID.JCutAmount, 0f);
            Shader.SetGlobalFloat(ShaderID.JCutProgress, 0f);
        }

        /// <summary>
        /// With KeepInPoolRoomTypes = {Boss}, Boss returns true and every other room type returns
        /// false. An empty list keeps nothing. The entity version works the same way with
        /// KeepInPoolEntityTypes.
        /// </summary>
        public bool ShouldKeepInPool(RoomType type)
        {
            if (_keepTypesCache == null)
                _keepTypesCache = new HashSet<RoomType>(KeepInPoolRoomTypes);
            return _keepTypesCache.Contains(type);
        }

        public bool ShouldKeepEntityInPool(EntityType type)
        {
            if (_keepEntityCache == null)
                _keepEntityCache = new HashSet<EntityType>(KeepInPoolEntityTypes);
            return _keepEntityCache.Contains(type);
        }

        /// <summary>
        /// Only types listed in EvictablePoolTypes pass this check. With an empty list, no pool
        /// type is reported as evictable.
        /// </summary>
        public bool IsPoolTypeEvictable(PoolType type)
        {
            if (_evictableCache == null)
                _evictableCache = new HashSet<PoolType>(EvictablePoolTypes);
            return _evictableCache.Contains(type);
        }

        /// <summary>
        /// ResetExcludedPoolTypes defaults to {Room}, so Room returns true unless the asset removes
        /// it from the list.
        /// </summary>
        public bool IsPoolTypeResetExcluded(PoolType type)
        {
            if (_resetExcludedCache == null)
                _resetExcludedCache = new HashSet<PoolType>(ResetExcludedPoolTypes);
            return _resetExcludedCache.Contains(type);
        }
    }
}
