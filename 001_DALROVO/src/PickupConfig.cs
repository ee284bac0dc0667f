/*
 * Asset of tuning values and references for pickups. It covers the interaction outline and trigger
 * area, feedback effects, gold, price and dialogue UI, gacha timing and audio, food ejection,
 * reward particles, resource costs and ban limits. FoodFB and RemoveFB fill in a particle by
 * loading it from an address when none is set in the asset. The file also declares FoodInfo and
 * GachaItem, serializable data shapes whose values come from serialized data because their setters
 * are private.
 */
using Sirenix.OdinInspector;
using DALROVO.AbilitySystem;
using DALROVO.AbilitySystem.EffectComponents;
using PixelCrushers.DialogueSystem;
using DALROVO.Item;
using DALROVO.Runtime;
using UnityEngine;
using UnityEngine.Serialization;

namespace DALROVO
{
    [CreateAssetMenu(fileName = "PickupConfig", menuName = "POB/ConfigData/PickupConfig")]
    public class PickupConfig : ConfigInitSingleton<PickupConfig>
    {
        /// <summary>
        /// Addressable keys loaded by FoodFB and RemoveFB when the serialized feedback has no
        /// particle.
        /// </summary>
        private const string FoodFeedbackParticleAddress = "Assets/Assets/_Prefabs/Particles/HitEffect/DamageType/Material/Heal/Heal.prefab";
        private const string RemoveFeedbackParticleAddress = "TeleportParticle";

        [field: ColorUsage(true, true)]
        [field: SerializeField]
        public Color OutlineInteractiveColor { get; private set; }

        /// <summary>
        /// Rect(x, y, width, height): origin 0,0 and a 3 by 3 size by default.
        /// </summary>
        [field: SerializeField] public Rect TriggerInfo { get; private set; } = new Rect(0, 0, 3, 3);
        [field: SerializeField] public float OutlineThickness { get; private set; } = 0.6f;
        [field: SerializeField] public float InteractTweenDuration { get; private set; } = 0.2f;

        /// <summary>
        /// FormerlySerializedAs lets values stored under the auto-property backing-field name load
        /// into this plain field.
        /// </summary>
        [SerializeField, FormerlySerializedAs("<FoodFB>k__BackingField")]
        private FeedBacksInfo foodFB;

        [SerializeField, FormerlySerializedAs("<RemoveFB>k__BackingField")]
        private FeedBacksInfo removeFB;

        public FeedBacksInfo FoodFB
        {
            get
            {
                // Unity's object bool check is false for both unassigned and destroyed objects.
                // The field is never reassigned, so every read while no particle is set calls
                // ConfigPrefabAddressableCache.Load again and returns what WithParticle builds.
                if (!foodFB.ParticleInfo.Particle)
                    return foodFB.WithParticle(ConfigPrefabAddressableCache.Load(FoodFeedbackParticleAddress, nameof(PickupConfig)));
                return foodFB;
            }
        }
        
        public FeedBacksInfo RemoveFB 
        {
            get
            {
                // Same fallback as FoodFB, using the remove-feedback key.
                if (!removeFB.ParticleInfo.Particle)
                    return removeFB.WithParticle(ConfigPrefabAddressableCache.Load(RemoveFeedbackParticleAddress, nameof(PickupConfig)));
                return removeFB;
            }
        }

        [field: SerializeField] public GameObject GoldParticles { get; private set; }
        [field: SerializeField] public float GoldEffectDuration { get; private set; } = 0.5f;
        [field: SerializeField] public AudioInfo GoldAudio { get; private set; }
        [field: SerializeField] public MinMaxInt GoldRange { get; private set; }

        [field: SerializeField] public GameObject RefundParticle { get; private set; }
        [field: SerializeField] public Canvas PriceCanvas { get; private set; }
        [field: SerializeField] public StandardBarkUI BarkUI { get; private set; }
        [field: SerializeField] public GameObject NewConversationIcon { get; private set; }

        [field: SerializeField] public CanvasGroup ProgressUI { get; private set; }
        [field: SerializeField] public float GachaWaitDuration { get; private set; }
        [field: SerializeField] public AudioInfo GachaInsertCoinAudio { get; private set; }
        [field: SerializeField] public AudioInfo GachaPopAudio { get; private set; }

        //food data
        [field: SerializeField] public float InitGravity { get; private set; } = 5f;
        [field: SerializeField] public float EjectVelocity { get; private set; } = 12f;
        [field: SerializeField] public System.Collections.Generic.List<FoodDataSO> AllFoods { get; private set; } = new System.Collections.Generic.List<FoodDataSO>();

        //reward
        [field: SerializeField] public System.Collections.Generic.Dictionary<ItemRarity, GameObject> LootParticles { get; private set; } = new System.Collections.Generic.Dictionary<ItemRarity, GameObject>();
        [field: SerializeField] public float SelectedFadeDuration { get; private set; } = 0.5f;

        /// <summary>
        /// global:: resolves ResourceType from the global namespace rather than any same-named type
        /// reachable through DALROVO or the using directives.
        /// </summary>
        [field: SerializeField] public System.Collections.Generic.Dictionary<global::ResourceType, int> IncreasePricePerRoom { get; private set; } = new System.Collections.Generic.Dictionary<global::ResourceType, int>();
        /// <summary>
        /// Both defaults hold a single Relationship entry: 1 here and 3 for PickupRelationship.
        /// </summary>
        [field: SerializeField] public System.Collections.Generic.Dictionary<global::ResourceType, int> Relationship { get; private set; } = new System.Collections.Generic.Dictionary<global::ResourceType, int>()
        {
            { global::ResourceType.Relationship, 1 }
        };
        [field: SerializeField] public System.Collections.Generic.Dictionary<global::ResourceType, int> PickupRelationship { get; private set; } = new System.Collections.Generic.Dictionary<global::ResourceType, int>()
        {
            { global::ResourceType.Relationship, 3 }
        };

        /// <summary>
        /// Defaults give a range of 5 to 10.
        /// </summary>
        [field: SerializeField] public float LoopTimeMin { get; private set; } = 5f;
        [field: SerializeField] public float LoopTimeMax { get; private set; } = 10f;
        
        //ban system
        [field: SerializeField] public int CardMaxBan { get; private set; } = 0;
        [field: SerializeField] public int WeaponMaxBan { get; private set; } = 0;
        /// <summary>
        /// Ban costs per resource type, kept separately for cards and weapons, and empty by
        /// default.
        /// </summary>
        [field: SerializeField] public System.Collections.Generic.Dictionary<global::ResourceType, int> CardBanPrice { get; private set; } = new System.Collections.Generic.Dictionary<global::ResourceType, int>();
        [field: SerializeField] public System.Collections.Generic.Dictionary<global::ResourceType, int> WeaponBanPrice { get; private set; } = new System.Collections.Generic.Dictionary<global::ResourceType, int>();
    }
    
    /// <summary>
    /// Serializable description of one food. HealPercentage is limited to 0..1 by the inspector
    /// slider, but the Range attribute does not clamp values set any other way.
    /// </summary>
    [System.Serializable]
    public class FoodInfo
    {
        [field: SerializeField] public ItemRarity Rarity { get; private set; }
        [field: SerializeField] public Sprite FoodImage { get; private set; }
        [field: SerializeField][field: Range(0, 1)] public float HealPercentage { get; private set; }
        [field: SerializeField] public float Weight { get; private set; }
        /// <summary>
        /// AbilityData and Buffs start as empty arrays rather than null. Buffs holds one dictionary
        /// from BuffType to BuffAbleInfo per element.
        /// </summary>
        [field: SerializeField] public DALROVO.AbilitySystem.AbilityDataSO[] AbilityData { get; private set; }
               = new DALROVO.AbilitySystem.AbilityDataSO[0];

        [field: SerializeField]
        public System.Collections.Generic.Dictionary<BuffType, BuffAbleInfo>[] Buffs { get; private set; } 
            = new System.Collections.Generic.Dictionary<BuffType, BuffAbleInfo>[0];
    }
    
    /// <summary>
    /// Serializable gacha entry. A default instance has a null Item and EntityName, zero Quantity
    /// and Weight, and IsPrize false.
    /// </summary>
    [System.Serializable]
    public struct GachaItem
    {
        [field: SerializeField] public GameObject Item { get; private set; }
        [field: SerializeField][field: SearchableString("GetAllEntityNames")] public string EntityName { get; private set; }
        [field: SerializeField] public int Quantity { get; private set; }
        [field: SerializeField] public float Weight { get; private set; }
        [field: SerializeField] public bool IsPrize { get; private set; }
    }
}
