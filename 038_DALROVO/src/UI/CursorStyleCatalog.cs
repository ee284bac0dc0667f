/*
 * Defines the configured catalog of cursor styles, each entry paired with its particle profile,
 * plus two localized titles for the settings screen. Lookups match IDs exactly with ordinal
 * comparison. TryResolveStyle first validates the whole catalog, then falls back to the default ID
 * when the requested one is missing. ValidateConfiguration stops at the first problem it finds and
 * reports it as a reason string. Localized text resolves through a chain of fallbacks that ends at
 * a string the caller supplies. Entries keep hidden legacy enum fields under their former
 * serialized names.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Serialization;
using DALROVO.UI;

namespace DALROVO.UI
{
    /// <summary>
    /// 鼠标样式与粒子外观的唯一配置源。
    /// 这是 Project/ConfigData 下可持久保存的 ScriptableObject 资产；运行时会话只保存选中的稳定 ID。
    /// 新增或修改样式无需修改枚举/CSV：配置 ID、多语言名称、动画帧和粒子参数，然后保存资产即可。
    /// </summary>
    [CreateAssetMenu(fileName = "CursorStyleCatalog", menuName = "POB/ConfigData/Cursor Style Catalog")]
    public sealed class CursorStyleCatalog : ConfigInitSingleton<CursorStyleCatalog>
    {
        /// <summary>
        /// The Min attribute on frameInterval applies this floor when the value is edited in the
        /// Inspector.
        /// </summary>
        internal const float MinimumAnimationFrameIntervalSeconds = 0.05f;

        [SerializeField, Tooltip("设置界面“鼠标样式”标题的内联多语言文本，不依赖本地化 CSV。")]
        private CursorLocalizedText styleSettingTitle = new CursorLocalizedText();
        [SerializeField, Tooltip("设置界面“鼠标粒子”标题的内联多语言文本，不依赖本地化 CSV。")]
        private CursorLocalizedText particlesSettingTitle = new CursorLocalizedText();
        /// <summary>
        /// ValidateConfiguration fails unless this matches an entry ID exactly.
        /// </summary>
        [SerializeField, Tooltip("每次启动测试会话时使用的样式 ID；必须精确匹配下方某一条目的稳定 ID。")]
        private string defaultStyleId;
        [SerializeField, Tooltip("可自由增删和排序；列表顺序就是设置界面的显示顺序，不需要新增枚举或 CSV 行。")]
        private List<CursorStyleCatalogEntry> cursorStyles = new List<CursorStyleCatalogEntry>();

        public string DefaultStyleId => defaultStyleId;
        public CursorLocalizedText StyleSettingTitle => styleSettingTitle;
        public CursorLocalizedText ParticlesSettingTitle => particlesSettingTitle;
        /// <summary>
        /// A null list is exposed as an empty array, so callers can enumerate it without checking
        /// for null.
        /// </summary>
        public IReadOnlyList<CursorStyleCatalogEntry> CursorStyles => cursorStyles ?? (IReadOnlyList<CursorStyleCatalogEntry>)Array.Empty<CursorStyleCatalogEntry>();

        public string GetStyleSettingTitle(string languageCode)
        {
            // Resolve always returns a non-null string, so the ?? fallback here only applies when
            // the title object itself is null.
            return styleSettingTitle?.Resolve(languageCode, "鼠标样式") ?? "鼠标样式";
        }

        public string GetParticlesSettingTitle(string languageCode)
        {
            return particlesSettingTitle?.Resolve(languageCode, "鼠标粒子") ?? "鼠标粒子";
        }

        /// <summary>
        /// A linear scan where the first match wins. Blank IDs never match. This method does not
        /// run any validation.
        /// </summary>
        public bool TryGetStyle(string styleId, out CursorStyleCatalogEntry entry)
        {
            if (!string.IsNullOrWhiteSpace(styleId) && cursorStyles != null)
            {
                foreach (CursorStyleCatalogEntry candidate in cursorStyles)
                {
                    if (candidate != null &&
                        string.Equals(candidate.Id, styleId, StringComparison.Ordinal))
                    {
                        entry = candidate;
                        return true;
                    }
                }
            }
            entry = null;
            return false;
        }

        /// <summary>
        /// A single invalid entry anywhere in the catalog makes this fail for every ID. When the
        /// catalog is valid, an unknown ID such as "gold" resolves to the default entry. That
        /// fallback always succeeds, because validation has already confirmed the default ID
        /// exists.
        /// </summary>
        public bool TryResolveStyle(string styleId, out CursorStyleCatalogEntry entry)
        {
            if (!ValidateConfiguration(out _))
            {
                entry = null;
                return false;
            }
            return TryGetStyle(styleId, out entry) || TryGetStyle(defaultStyleId, out entry);
        }

        /// <summary>
        /// Runs the checks in a fixed order: the list first, then each entry, then the default ID,
        /// the system-cursor count, and the two titles. The first failure returns with its reason.
        /// </summary>
        public bool ValidateConfiguration(out string reason)
        {
            if (cursorStyles == null || cursorStyles.Count == 0)
            {
                reason = "style list is empty";
                return false;
            }

            // Ordinal comparison means "Arrow" and "arrow" count as two different IDs.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            int systemCursorCount = 0;
            foreach (CursorStyleCatalogEntry entry in cursorStyles)
            {
                if (entry == null)
                {
                    reason = "style list contains a null entry";
                    return false;
                }
                // Add returns false for a repeat, so a second "Arrow" fails here. The same message
                // covers blank IDs.
                if (string.IsNullOrWhiteSpace(entry.Id) || !ids.Add(entry.Id))
                {
                    reason = $"style ID is empty or duplicated: '{entry.Id}'";
                    return false;
                }
                if (entry.DisplayName == null)
                {
                    reason = $"style '{entry.Id}' display name is missing";
                    return false;
                }
                if (!entry.DisplayName.Validate(out string displayNameReason))
                {
                    reason = $"style '{entry.Id}' display name is invalid: {displayNameReason}";
                    return false;
                }
                // System-cursor entries skip the frame and hotspot checks, since they draw no
                // texture.
                if (entry.UseSystemCursor)
                {
                    systemCursorCount++;
                }
                else
                {
                    if (!entry.HasValidBaseFrameReference)
                    {
                        reason = $"style '{entry.Id}' has no valid Addressable base frame";
                        return false;
                    }
                    if (!IsFiniteNonNegativeHotspot(entry.Hotspot))
                    {
                        reason = $"style '{entry.Id}' hotspot is not finite or is negative";
                        return false;
                    }
                }
                // Disabled profiles are not validated, so they may hold values that Validate would
                // reject.
                if (entry.ParticleProfile != null && entry.ParticleProfile.Enabled &&
                    !entry.ParticleProfile.Validate(out string particleReason))
                {
                    reason = $"style '{entry.Id}' particle profile is invalid: {particleReason}";
                    return false;
                }
            }

            // A null default becomes an empty string. Blank IDs never enter the set, so a null or
            // blank default fails this check.
            if (!ids.Contains(defaultStyleId ?? string.Empty))
            {
                reason = $"default style ID does not exist: '{defaultStyleId}'";
                return false;
            }
            // Both zero and two or more system-cursor entries fail.
            if (systemCursorCount != 1)
            {
                reason = $"expected exactly one system cursor entry, found {systemCursorCount}";
                return false;
            }
            if (styleSettingTitle == null)
            {
                reason = "style setting title is missing";
                return false;
            }
            if (!styleSettingTitle.Validate(out string styleTitleReason))
            {
                reason = $"style setting title is invalid: {styleTitleReason}";
                return false;
            }
            if (particlesSettingTitle == null)
            {
                reason = "particle setting title is missing";
                return false;
            }
            if (!particlesSettingTitle.Validate(out string particleTitleReason))
            {
                reason = $"particle setting title is invalid: {particleTitleReason}";
                return false;
            }

            reason = string.Empty;
            return true;
        }

        private static bool IsFiniteNonNegativeHotspot(Vector2 hotspot)
        {
            // Rejects NaN, infinities and negative coordinates on either axis.
            return !float.IsNaN(hotspot.x) && !float.IsNaN(hotspot.y) &&
                   !float.IsInfinity(hotspot.x) && !float.IsInfinity(hotspot.y) &&
                   hotspot.x >= 0f && hotspot.y >= 0f;
        }
    }

    /// <summary>
    /// 一个完整鼠标样式。样式和粒子外观故意合并在同一显示名下，设置界面只需一个开关。
    /// </summary>
    [Serializable]
    public sealed class CursorStyleCatalogEntry
    {
        [SerializeField, Tooltip("任意非空且区分大小写的唯一字符串；改名会重置当前会话选择，不需要对应枚举或 CSV ID。")]
        private string id;
        [SerializeField, Tooltip("样式在设置界面中的内联多语言名称。")]
        private CursorLocalizedText displayName = new CursorLocalizedText();
        [SerializeField, Tooltip("开启后恢复操作系统鼠标；该条目无需配置帧或粒子。")]
        private bool useSystemCursor;
        [SerializeField, Tooltip("每一项都是 Addressable Texture2D；运行时只加载当前样式。第 1 帧先显示，仅 1 帧为静态，2 帧及以上按顺序循环播放。")]
        private AssetReferenceT<Texture2D>[] frames = Array.Empty<AssetReferenceT<Texture2D>>();
        [SerializeField, Min(CursorStyleCatalog.MinimumAnimationFrameIntervalSeconds), Tooltip("仅多帧动画使用，按实时时间计；最低 0.05 秒，建议 0.1 至 0.5 秒，避免高频刷新硬件鼠标。")]
        private float frameInterval = 0.1f;
        [SerializeField, Tooltip("从纹理左上角起算的硬件鼠标点击点；标准箭头尖端通常为 (0, 0)。")]
        private Vector2 hotspot;
        [SerializeField, Tooltip("本样式的完整粒子配置；关闭“启用粒子”时，即使会话粒子开关为 On 也不显示。")]
        private CursorParticleProfile particleProfile = new CursorParticleProfile();

        /// <summary>
        /// FormerlySerializedAs lets data saved under the old field names keep loading into these
        /// hidden fields.
        /// </summary>
        [SerializeField, HideInInspector, FormerlySerializedAs("cursorStyle")]
        private CursorStylePreference legacyCursorStyle;
        [SerializeField, HideInInspector, FormerlySerializedAs("particleStyle")]
        private CursorParticleStyle legacyParticleStyle;

        public string Id => id;
        public CursorLocalizedText DisplayName => displayName;
        public bool UseSystemCursor => useSystemCursor;
        public IReadOnlyList<AssetReferenceT<Texture2D>> FrameReferences =>
            frames ?? Array.Empty<AssetReferenceT<Texture2D>>();
        public float FrameInterval => frameInterval;
        public Vector2 Hotspot => hotspot;
        public CursorParticleProfile ParticleProfile => particleProfile;
        /// <summary>
        /// Only the first frame is checked: it must be non-null and have a valid Addressables
        /// runtime key. Later frames are not inspected.
        /// </summary>
        public bool HasValidBaseFrameReference => frames != null &&
                                                 frames.Length > 0 &&
                                                 frames[0] != null &&
                                                 frames[0].RuntimeKeyIsValid();

        /// <summary>
        /// Falls back to the raw ID when no text resolves, and to an empty string if the ID is also
        /// null.
        /// </summary>
        public string GetDisplayName(string languageCode)
        {
            return displayName?.Resolve(languageCode, id) ?? id ?? string.Empty;
        }
    }

    [Serializable]
    public sealed class CursorLocalizedText
    {
        [SerializeField, Tooltip("当前语言缺失时优先显示的文本。")]
        private string fallbackText;
        [SerializeField, Tooltip("语言代码使用项目现有格式，例如 zh-CN、en-US；同一代码不可重复。")]
        private List<CursorLocalizedTextValue> localizedValues = new List<CursorLocalizedTextValue>();

        public IReadOnlyList<CursorLocalizedTextValue> LocalizedValues =>
            localizedValues ?? (IReadOnlyList<CursorLocalizedTextValue>)Array.Empty<CursorLocalizedTextValue>();

        /// <summary>
        /// Looks for text in this order: the requested language (matched case-insensitively, so
        /// "en-us" finds "en-US", and only if its text is non-blank), then fallbackText, then a
        /// zh-CN entry, then the first non-blank entry, and finally finalFallback or an empty
        /// string.
        /// </summary>
        public string Resolve(string languageCode, string finalFallback = "")
        {
            if (!string.IsNullOrWhiteSpace(languageCode) && localizedValues != null)
            {
                foreach (CursorLocalizedTextValue value in localizedValues)
                {
                    if (value != null &&
                        string.Equals(value.LanguageCode, languageCode, StringComparison.OrdinalIgnoreCase) &&
                        !string.IsNullOrWhiteSpace(value.Text))
                    {
                        return value.Text;
                    }
                }
            }
            if (!string.IsNullOrWhiteSpace(fallbackText))
            {
                return fallbackText;
            }
            if (localizedValues != null)
            {
                foreach (CursorLocalizedTextValue value in localizedValues)
                {
                    if (value != null && string.Equals(value.LanguageCode, "zh-CN", StringComparison.OrdinalIgnoreCase) &&
                        !string.IsNullOrWhiteSpace(value.Text))
                    {
                        return value.Text;
                    }
                }
                foreach (CursorLocalizedTextValue value in localizedValues)
                {
                    if (value != null && !string.IsNullOrWhiteSpace(value.Text))
                    {
                        return value.Text;
                    }
                }
            }
            return finalFallback ?? string.Empty;
        }

        /// <summary>
        /// Every value needs a non-blank language code that is unique when case is ignored. At
        /// least one non-blank text must exist, counting fallbackText. An entry with a code but
        /// blank text still passes if some other text exists.
        /// </summary>
        public bool Validate(out string reason)
        {
            var languageCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool hasUsableText = !string.IsNullOrWhiteSpace(fallbackText);
            if (localizedValues != null)
            {
                foreach (CursorLocalizedTextValue value in localizedValues)
                {
                    if (value == null || string.IsNullOrWhiteSpace(value.LanguageCode))
                    {
                        reason = "language code is empty";
                        return false;
                    }
                    // Codes are compared ignoring case, so "zh-CN" and "ZH-cn" count as
                    // duplicates.
                    if (!languageCodes.Add(value.LanguageCode))
                    {
                        reason = $"language code is duplicated: '{value.LanguageCode}'";
                        return false;
                    }
                    hasUsableText |= !string.IsNullOrWhiteSpace(value.Text);
                }
            }
            reason = hasUsableText ? string.Empty : "all texts are empty";
            return hasUsableText;
        }
    }

    [Serializable]
    public sealed class CursorLocalizedTextValue
    {
        [SerializeField]
        private string languageCode;
        [SerializeField]
        private string text;

        public string LanguageCode => languageCode;
        public string Text => text;
    }

    /// <summary>
    /// 粒子视觉配置。它不执行游戏规则；首个视觉表现层只负责这些鼠标层粒子外观。
    /// </summary>
    [Serializable]
    public sealed class CursorParticleProfile
    {
        [SerializeField, Tooltip("同时还需要设置界面的会话\u7c92\u5b50开关为 On。")]
        private bool enabled;
        /// <summary>
        /// These Min attributes clamp values edited in the Inspector. Validate separately checks
        /// the values that matter for timing and size.
        /// </summary>
        [SerializeField, Min(0.01f)]
        private float spawnInterval = 0.1f;
        [SerializeField, Min(0.05f)]
        private float lifetime = 0.5f;
        [SerializeField, Min(0.1f)]
        private float minSize = 2f;
        [SerializeField, Min(0.1f)]
        private float maxSize = 4f;
        [SerializeField, Min(0.1f)]
        private float heightMultiplier = 1f;
        [SerializeField]
        private Vector2 minVelocity;
        [SerializeField]
        private Vector2 maxVelocity;
        [SerializeField]
        private float gravity;
        [SerializeField]
        private float drift;
        /// <summary>
        /// Jitter is applied symmetrically, offsetting each axis by a random amount between −jitter
        /// and +jitter.
        /// </summary>
        [SerializeField, Min(0f)]
        private float jitter = 2f;
        [SerializeField, Tooltip("相对鼠标点击热点的 Overlay 像素偏移；通常保持 (0, 0)。")]
        private Vector2 offset;
        [SerializeField, Min(0f)]
        private float endSizeMultiplier = 0.2f;
        [SerializeField]
        private float startRotation;
        [SerializeField, Min(0f)]
        private float rotationJitter = 180f;
        [SerializeField, Min(0f)]
        private float maxRotationSpeed = 80f;
        /// <summary>
        /// The fraction of the lifetime spent fading in. A value of 0 skips the fade-in entirely.
        /// </summary>
        [SerializeField, Range(0f, 1f)]
        private float fadeInFraction = 0.12f;
        [SerializeField]
        private Color primaryColor = Color.white;
        [SerializeField]
        private Color secondaryColor = Color.white;

        public bool Enabled => enabled;
        public Color PrimaryColor => primaryColor;
        public Color SecondaryColor => secondaryColor;
        public float SpawnInterval => spawnInterval;
        public float Lifetime => lifetime;
        public float MinSize => minSize;
        public float MaxSize => maxSize;
        public float HeightMultiplier => heightMultiplier;
        public Vector2 MinVelocity => minVelocity;
        public Vector2 MaxVelocity => maxVelocity;
        public float Gravity => gravity;
        public float Drift => drift;
        public float Jitter => jitter;
        public Vector2 Offset => offset;
        public float EndSizeMultiplier => endSizeMultiplier;
        public float StartRotation => startRotation;
        public float RotationJitter => rotationJitter;
        public float MaxRotationSpeed => maxRotationSpeed;
        public float FadeInFraction => fadeInFraction;

        /// <summary>
        /// Checks only timing and size. Velocity, colour and rotation values are not constrained.
        /// For example, minSize 4 with maxSize 2 fails.
        /// </summary>
        public bool Validate(out string reason)
        {
            bool valid = spawnInterval > 0f &&
                         lifetime > 0f &&
                         minSize > 0f &&
                         maxSize >= minSize &&
                         heightMultiplier > 0f;
            reason = valid ? string.Empty : "timing or size values are out of range";
            return valid;
        }
    }
}
