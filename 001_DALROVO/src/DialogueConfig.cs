/*
 * Dialogue settings asset, plus serializable data types for keepsakes and CG entries. It names the
 * alert conversation and auto-advance timing, and holds per-NPC keepsake lists and NPC and enemy
 * info. An NPC's info is found by name through a dictionary built on the first lookup. The
 * keepsake structs turn null arguments into empty values when built in code, and a CG entry loads
 * its sprite asynchronously.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using PixelCrushers.DialogueSystem;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Sirenix.OdinInspector;

namespace DALROVO
{
    [CreateAssetMenu(fileName = "DialogueConfig", menuName = "POB/ConfigData/DialogueConfig")]
    public class DialogueConfig : ConfigInitSingleton<DialogueConfig>
    {
        [field: SerializeField]
        [field: ConversationPopup(true)]
        public string AlertConversation { get; private set; }
        [field: SerializeField] public float AutoAdvanceDelay { get; private set; } = 2f;
        [field: SerializeField] public int PersistentLoopAmount { get; private set; } = 10;
        [field: SerializeField] public int SuccessID { get; private set; }
        [field: SerializeField] public int FailID { get; private set; }
        [field: SerializeField] public List<KeepsakeConfig> KeepsakeInfos { get; private set; } = new();
        [field: SerializeField] public List<NpcInfo> NpcInfos { get; private set; } = new();
        [field: SerializeField] public List<NpcInfo> EnemyInfos { get; private set; } = new();

        /// <summary>
        /// Built once from NpcInfos on the first named lookup and never rebuilt, so NpcInfos must
        /// be complete before then. EnemyInfos is not included.
        /// </summary>
        private Dictionary<string, NpcInfo> _npcInfoCache;

        public NpcInfo GetNpcInfoByEntityName(string entityName)
        {
            // Null or empty names return null before the cache is built.
            if (string.IsNullOrEmpty(entityName)) return null;

            if (_npcInfoCache == null)
            {
                _npcInfoCache = new Dictionary<string, NpcInfo>();
                foreach (var npcInfo in NpcInfos)
                {
                    // NPCs without a name are left out. When two share a name, the later one in
                    // the list replaces the earlier one.
                    if (!string.IsNullOrEmpty(npcInfo.NpcName))
                    {
                        _npcInfoCache[npcInfo.NpcName] = npcInfo;
                    }
                }
            }

            _npcInfoCache.TryGetValue(entityName, out var result);
            return result;
        }
        [field: SerializeField] public List<DialogueCondition> Conditions { get; private set; } = new();

        /// <summary>
        /// Pixel and Intro are the field initializer's values, used by a new asset until the list
        /// is edited.
        /// </summary>
        [field: SerializeField] [field: Tooltip("初始解锁的 SplashType 列表（当 NPC 解锁时，这些类型会自动解锁）")]
        public List<SplashType> InitialUnlockedSplashTypes { get; private set; } = new() { SplashType.Pixel, SplashType.Intro };

        public DefeatCGInfo[] DefeatCGInfos;

        private string Base;

        /// <summary>
        /// 根据 NPCName 获取对应的 SplashType 唯一键
        /// 格式: "{NPCName}_{SplashType}"
        /// </summary>
        public static string GetSplashUnlockKey(string npcName, SplashType type)
        {
            // Enums interpolate by member name, so ("Guide", SplashType.Intro) gives
            // "Guide_Intro".
            return $"{npcName}_{type}";
        }
    }


    [System.Serializable]
    public struct KeepsakeConfig
    {
        [field: ActorPopup(true)]
        [field: UnityEngine.SerializeField]
        public string NPCName { get; private set; }

        [field: UnityEngine.SerializeField]
        public KeepsakeDataSO[] KeepsakeEntries { get; private set; }

        [field: UnityEngine.SerializeField]
        public KeepsakeGroup[] KeepsakeGroups { get; private set; }

        public KeepsakeConfig(
            string npcName,
            KeepsakeDataSO[] keepsakeEntries,
            KeepsakeGroup[] keepsakeGroups = null)
        {
            // Null arguments become empty values, so configs built in code never hold null.
            // Instances that Unity deserializes do not run this constructor.
            NPCName = npcName ?? string.Empty;
            KeepsakeEntries = keepsakeEntries ?? System.Array.Empty<KeepsakeDataSO>();
            KeepsakeGroups = keepsakeGroups ?? System.Array.Empty<KeepsakeGroup>();
        }
    }

    /// <summary>
    /// Serialized private fields exposed through read-only properties, so outside code can set
    /// values only through this constructor.
    /// </summary>
    [System.Serializable]
    public struct KeepsakeGroup
    {
        [UnityEngine.SerializeField] private string groupId;
        [UnityEngine.SerializeField] private string displayNameKey;
        [UnityEngine.SerializeField] private QuestUnlockRequirement unlockRequirement;
        [UnityEngine.SerializeField] private KeepsakeDataSO[] keepsakeEntries;

        public KeepsakeGroup(
            string groupId,
            KeepsakeDataSO[] keepsakeEntries,
            QuestUnlockRequirement unlockRequirement = default,
            string displayNameKey = null)
        {
            this.groupId = groupId ?? string.Empty;
            this.displayNameKey = displayNameKey ?? string.Empty;
            this.unlockRequirement = unlockRequirement;
            this.keepsakeEntries = keepsakeEntries ?? System.Array.Empty<KeepsakeDataSO>();
        }

        public string GroupId => groupId;
        public string DisplayNameKey => displayNameKey;
        public QuestUnlockRequirement UnlockRequirement => unlockRequirement;
        public KeepsakeDataSO[] KeepsakeEntries => keepsakeEntries;
    }

    [System.Serializable]
    public class CGEntry
    {
        public Sprite Sprite;
        [SerializeField] private AssetReferenceSprite SpriteReference;
        public bool CloseAllPanels;
        public bool useDialogue = false;
        [ConversationPopup(true)] public string Conversation;

        public async UniTask<Sprite> LoadCgSpriteAsync()
        {
            // Passes the utility both the addressable SpriteReference and the directly assigned
            // Sprite, plus a label built from SplashType, such as "CG Intro".
            return await DialogueVisualReferenceUtility.LoadSpriteOrFallbackAsync(
                SpriteReference,
                Sprite,
                $"CG {SplashType}");
        }
        
        /// <summary>
        /// Declared after the method but read by it for the load label; defaults to Intro.
        /// </summary>
        public SplashType SplashType = SplashType.Intro;
        public bool CanSkip = true;
    }
}
