/*
 * Serializable NPC presentation data: display and entity names, icon and splash sprites kept both
 * as direct references and as Addressables references, extra splashes by type, unlock progress, CG
 * entries and message chapters. The async loaders pass the Addressables reference and the direct
 * sprite to DialogueVisualReferenceUtility, which returns the loaded sprite and otherwise falls
 * back to the direct sprite when the reference is missing, invalid or yields nothing. For display,
 * names prefer NpcName; for dialogue queries they prefer Name, and each falls back to the other.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Cysharp.Threading.Tasks;
using PixelCrushers.DialogueSystem;
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using UnityEngine.Serialization;
using TelnoLio.TCE;
using TelnoLio.TCE.Presentation;


namespace DALROVO
{
    [Serializable]
    public class NpcInfo
    {
        [SerializeField,ActorPopup(true)] public string NpcName;
        [SearchableString(nameof(SearchableProvider.GetAllEntityNames))] public string Name;
        [field: SerializeField] public Sprite Sprite { get; private set; }
        [SerializeField] private AssetReferenceSprite IconSpriteReference;
        [field: SerializeField] public Sprite SplashSprite { get; private set; }
        [SerializeField] private AssetReferenceSprite SplashSpriteReference;
        public SerializedDictionary<SplashType, Sprite> ExtraSplashSprite;
        [SerializeField] private SerializedDictionary<SplashType, AssetReferenceSprite> ExtraSplashSpriteReferences = new();
        [field: SerializeField] public ProgressInfo ProgressInfo { get; private set; }
        public CGEntry[] CG;
        
        /// <summary>
        /// Gives null when the dictionary is null or has no entry for the type.
        /// </summary>
        public Sprite GetSprite(SplashType type) => ExtraSplashSprite?.GetValueOrDefault(type);

        public UniTask<Sprite> LoadIconSpriteAsync()
        {
            return DialogueVisualReferenceUtility.LoadSpriteOrFallbackAsync(IconSpriteReference, Sprite, $"NPC icon {GetName()}");
        }

        public UniTask<Sprite> LoadSplashSpriteAsync(SplashType type)
        {
            // The extra reference and the extra sprite for the type are the first choice.
            var reference = GetExtraSplashSpriteReference(type);
            var fallback = GetSprite(type);
            // Pixel alone falls back to the main splash: when no extra reference exists for it,
            // both reference and fallback switch to SplashSpriteReference and SplashSprite, even
            // if ExtraSplashSprite held a Pixel sprite.
            if (reference == null && type == SplashType.Pixel)
            {
                reference = SplashSpriteReference;
                fallback = SplashSprite;
            }

            return DialogueVisualReferenceUtility.LoadSpriteOrFallbackAsync(reference, fallback, $"NPC splash {GetName()} {type}");
        }

        private AssetReferenceSprite GetExtraSplashSpriteReference(SplashType type)
        {
            // A null dictionary or a missing type gives null, and the loader then returns the
            // fallback sprite without loading.
            return ExtraSplashSpriteReferences != null && ExtraSplashSpriteReferences.TryGetValue(type, out var reference)
                ? reference
                : null;
        }
        #region NPC材质信息获取

        /// <summary>
        /// True as soon as either extra-splash dictionary has an entry.
        /// </summary>
        private bool hideSplash => (ExtraSplashSprite?.Count ?? 0) > 0 || (ExtraSplashSpriteReferences?.Count ?? 0) > 0;
        private bool hideEntityName => !string.IsNullOrEmpty(NpcName);
        /// <summary>
        /// Example: NpcName "Mira" with Name "Slime" gives "Mira"; an empty NpcName gives "Slime".
        /// </summary>
        private string showName => hideEntityName ? NpcName : Name;
        #endregion
        /// <summary>
        /// 获取显示名称
        /// </summary>
        /// <returns>显示名称</returns>
        public string GetName()
        {
            return showName;
        }

        /// <summary>
        /// 获取实体名称（用于对话查询）
        /// </summary>
        /// <returns>实体名称</returns>
        public string GetEntityName()
        {
            // The reverse priority from GetName: Name first, NpcName only when Name is null or
            // empty.
            return string.IsNullOrEmpty(Name) ? NpcName : Name;
        }

        /// <summary>
        /// 根据 SplashType 获取对应的 CG 配置
        /// </summary>
        public CGEntry GetCG(SplashType type)
        {
            // Null covers both a missing or empty array and no matching entry; when several
            // entries share a type, the first in array order wins.
            if (CG == null || CG.Length == 0) return null;
            foreach (var cg in CG)
            {
                if (cg.SplashType == type) return cg;
            }
            return null;
        }


        #region Messages

        /// <summary>
        /// On by default, so new NPC entries take part in messages unless they are switched off.
        /// </summary>
        [Tooltip("是否启用消息系统（在信息面板中显示）")]
        public bool EnableMessages = true;

        [Tooltip("预设的对话章节配置")]
        public List<MessageChapterConfig> MessageChapters = new List<MessageChapterConfig>();

        #endregion
    }

    internal static class DialogueVisualReferenceUtility
    {
        /// <summary>
        /// The lazy load is attempted only when the reference exists and has a valid runtime key; a
        /// sprite that fails the Unity truth test falls through to the fallback.
        /// </summary>
        public static async UniTask<Sprite> LoadSpriteOrFallbackAsync(AssetReferenceSprite reference, Sprite fallback, string context)
        {
            if (reference != null && reference.RuntimeKeyIsValid())
            {
                var sprite = await DialogueVisualLoader.LoadSpriteAsync(reference);
                if (sprite) return sprite;

                // The warning is logged only when a fallback exists; with no fallback the method
                // silently returns null.
                if (fallback)
                {
                    Debug.LogWarning($"[DialogueVisual] Missing lazy sprite for {context}; using legacy Sprite fallback.");
                }
            }

            return fallback;
        }
    }

    /// <summary>
    /// 消息章节配置（用于 NpcInfo）
    /// </summary>
    [Serializable]
    public class MessageChapterConfig
    {
        [Tooltip("章节唯一 ID")]
        public string ChapterId;
        [Tooltip("章节标题（显示用）")]
        public string ChapterTitle;
        [Tooltip("触发阶段编号")]
        public int TriggerPhase;
        [Tooltip("触发所需的好感度")]
        public int RequiredRelationship;
        /// <summary>
        /// Uses the same ProgressInfo shape as the NPC's own unlock progress.
        /// </summary>
        [Tooltip("进度解锁条件（与 NPC 解锁条件相同）")]
        public ProgressInfo UnlockProgress;
        [Tooltip("关联的 Dialogue System Conversation"), ConversationPopup(true, false)]
        public string Conversation;
    }
    /// <summary>
    /// Fields are set only through serialization, because the setters are private.
    /// </summary>
    [Serializable]
    public struct ProgressInfo
    {
        [field: SerializeField] public LevelType UnlockLevel { get; private set; }
        [field: SerializeField] public int UnlockRoomCount { get; private set; }
        [field: SerializeField] public string UnlockRoomName { get; private set; }
    }
}
