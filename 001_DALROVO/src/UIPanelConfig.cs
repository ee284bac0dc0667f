/*
 * Configures the UI panels and loads their prefabs. A singleton config asset keeps keyed panel
 * entries and a HUD Addressables reference. Callers look up an entry by key or by parent type and
 * then await LoadPanelPrefabAsync or LoadHudPrefabAsync. Both paths share one loader that returns
 * a result wrapping the prefab and its handle, or the default result after logging. The asset also
 * holds menu warm-up order, dialogue sound pacing, frame-rate, resolution and language tables.
 * VariantEntry is a separate serializable type that decides by step range whether a weighted
 * variant may be chosen.
 */
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.Serialization;

namespace DALROVO
{
    [CreateAssetMenu(fileName = "UIPanelConfig", menuName = "POB/ConfigData/UIPanelConfig")]
    public class UIPanelConfig : ConfigInitSingleton<UIPanelConfig>
    {
        /// <summary>
        /// The entries are matched by PanelKey at lookup time. Null items are tolerated and skipped
        /// by every query below.
        /// </summary>
        [SerializeField] List<PanelPrefabEntry> panelEntries = new();
        [SerializeField] AssetReferenceT<GameObject> hudReference;

        public IReadOnlyList<PanelPrefabEntry> PanelEntries => panelEntries;
        [System.Obsolete("Use PanelEntries. Kept only for migration.")]
        [field: SerializeField, HideInInspector]
        public List<GameObject> Panels { get; private set; }
        [System.Obsolete("Use PanelEntries. Kept only for migration.")]
        [field: SerializeField, HideInInspector]
        public List<GameObject> OverlayPanels { get; private set; }
        [field: SerializeField]
        public POBPanelKey[] HelpInfoPanels { get; private set; }
        [field: SerializeField]
        public List<POBPanelKey> EnableInventoryPanel { get; private set; }
        /// <summary>
        /// Copies the static default array into a new list for each instance. Static fields are
        /// initialized before any instance exists, so declaring the array further down does not
        /// leave this copy empty.
        /// </summary>
        [field: SerializeField, Tooltip("主菜单空闲预热的面板，按顺序逐帧加载")]
        public List<POBPanelKey> MenuIdleWarmupPanels { get; private set; } = new(DefaultMenuIdleWarmupPanels);

        /// <summary>
        /// Lazily yields one request per key and never warms content. A null or empty serialized
        /// list falls back to the defaults. ConsolePanel is always skipped, so a list of
        /// [ConsolePanel, PausePanel] yields only PausePanel, and a list holding only ConsolePanel
        /// yields nothing without falling back.
        /// </summary>
        public IEnumerable<PanelWarmupRequest> GetMenuIdleWarmupRequests()
        {
            IEnumerable<POBPanelKey> keys = MenuIdleWarmupPanels is { Count: > 0 }
                ? MenuIdleWarmupPanels
                : DefaultMenuIdleWarmupPanels;
            foreach (var key in keys)
            {
                if (key == POBPanelKey.ConsolePanel)
                {
                    continue;
                }
                yield return new PanelWarmupRequest(key, warmContent: false);
            }
        }
        [field: SerializeField]
        public int CharactersPerSound { get; private set; } = 3;
        [field: SerializeField]
        public float ResponseDelay { get; private set; } = 0.2f;
        [System.Obsolete("Use PanelEntries. Kept only for migration.")]
        [field: SerializeField, HideInInspector]
        public List<GameObject> SingletonPanels { get; private set; }
        [System.Obsolete("Use hudReference. Kept only for migration.")]
        [field: SerializeField, HideInInspector]
        public GameObject HUD { get; private set; }
        [field: SerializeField]
        public SocialInfo[] SocialLinkInfos { get; private set; }
        [field: SerializeField]
        public Vector3 SocialNameOffset { get; private set; } = new Vector3(0f, 0.75f, 0f);
        [field: SerializeField, ColorUsage(true, true)]
        public Color ButtonConflictColor { get; private set; } = Color.red;

        [field: SerializeField] public float ButtonConflictDuration { get; private set; } = 2f;
        [field: SerializeField] public List<int> SupportFrame { get; private set; } = new() { -1, 30, 60, 75, 100, 120, 144 };

        /// <summary>
        /// This auto-property has no field serialization attribute, so its values come from this
        /// initializer on every instance. The same holds for the two language tables below.
        /// </summary>
        public List<Resolution> MainstreamResolutions { get; private set; } =
        new()
        {
            new Resolution() { width = 1280, height = 720 },
            new Resolution() { width = 1920, height = 1080 },
            new Resolution() { width = 2560, height = 1440 },
            new Resolution() { width = 3840, height = 2160 },
        };

        public Dictionary<SystemLanguage, string> SupportLanguageMap { get; private set; } = new()
        {
            { SystemLanguage.ChineseSimplified, "zh-CN" },
            { SystemLanguage.ChineseTraditional, "zh-TW" },
            { SystemLanguage.English, "en-US" },
            { SystemLanguage.Japanese, "ja-JP" },
            { SystemLanguage.Korean, "ko-KR" },
            { SystemLanguage.German, "de-DE" },
            { SystemLanguage.French, "fr-FR" },
            { SystemLanguage.Spanish, "es-ES" },
            { SystemLanguage.Russian, "ru-RU" },
            { SystemLanguage.Portuguese, "pt-BR" },
            { SystemLanguage.Italian, "it-IT" },
            { SystemLanguage.Dutch, "nl-NL" },
            { SystemLanguage.Polish, "pl-PL" },
        };

        /// <summary>
        /// Holds the same codes, in the same order, as the values of SupportLanguageMap. Adding or
        /// removing a language means editing both tables.
        /// </summary>
        public List<string> SupportLanguage { get; private set; } = new()
        {
            "zh-CN",
            "zh-TW",
            "en-US",
            "ja-JP",
            "ko-KR",
            "de-DE",
            "fr-FR",
            "es-ES",
            "ru-RU",
            "pt-BR",
            "it-IT",
            "nl-NL",
            "pl-PL"
        };

        private static readonly POBPanelKey[] DefaultMenuIdleWarmupPanels =
        {
            POBPanelKey.SaveSlotPanel,
            POBPanelKey.DifficultyPanel,
            POBPanelKey.SettingPanel,
            POBPanelKey.ConfirmPanel,
            POBPanelKey.PausePanel,
            POBPanelKey.InventoryPanel,
            POBPanelKey.Dialogue,
        };

        /// <summary>
        /// Returns the first entry whose key matches, so a later duplicate key is never reached. A
        /// null list or no match leaves entry null and returns false.
        /// </summary>
        public bool TryGetPanelEntry(POBPanelKey key, out PanelPrefabEntry entry)
        {
            entry = panelEntries?.FirstOrDefault(candidate => candidate != null && candidate.PanelKey == key);
            return entry != null;
        }

        /// <summary>
        /// Filtering is deferred, so the list is read when the result is enumerated, not when this
        /// is called. A null list gives an empty sequence.
        /// </summary>
        public IEnumerable<PanelPrefabEntry> GetPanelEntries(UIPanelParentType parentType)
        {
            return panelEntries != null
                ? panelEntries.Where(entry => entry != null && entry.ParentType == parentType)
                : System.Array.Empty<PanelPrefabEntry>();
        }

        /// <summary>
        /// A null entry passes a null reference with a placeholder context, so the shared loader
        /// logs an error and returns the default result instead of throwing.
        /// </summary>
        public UniTask<PanelPrefabLoadResult> LoadPanelPrefabAsync(PanelPrefabEntry entry)
        {
            return LoadPrefabReferenceAsync(entry?.PrefabReference,
                entry != null ? entry.PanelKey.ToString() : "<null-entry>");
        }

        public UniTask<PanelPrefabLoadResult> LoadHudPrefabAsync()
        {
            return LoadPrefabReferenceAsync(hudReference, "HUD");
        }

        /// <summary>
        /// Validates the reference, starts an Addressables load by runtime key, and awaits it. An
        /// exception from the await is caught, so the handle status is still inspected. On success
        /// the handle goes into the result, and from then on the caller holds it. On failure the
        /// handle is released here and the default result is returned.
        /// </summary>
        static async UniTask<PanelPrefabLoadResult> LoadPrefabReferenceAsync(
            AssetReferenceT<GameObject> reference, string context
        )
        {
            if (reference == null || !reference.RuntimeKeyIsValid())
            {
                Debug.LogError($"[UIPanelConfig] Panel prefab reference is missing or invalid for {context}.");
                return default;
            }

            var handle = Addressables.LoadAssetAsync<GameObject>(reference.RuntimeKey);
            System.Exception loadException = null;
            try
            {
                await handle.Task;
            }
            catch (System.Exception exception)
            {
                loadException = exception;
            }

            // Result is tested with Unity's object truthiness, so a null or destroyed asset counts
            // as a failure even when the status reports success.
            if (handle.Status == AsyncOperationStatus.Succeeded && handle.Result)
            {
                return new PanelPrefabLoadResult(handle.Result, handle);
            }

            // Status is read before Release, because a released handle can no longer report it.
            var status = handle.Status;
            // Prefers the message of the caught exception and falls back to the operation's own
            // exception. The message stays null if neither exists.
            var error = loadException?.Message ?? handle.OperationException?.Message;
            // Releases only a handle that is still valid, which avoids releasing one that is
            // already invalid.
            if (handle.IsValid())
            {
                Addressables.Release(handle);
            }

            Debug.LogError($"[UIPanelConfig] Failed to load panel prefab for {context}: status={status}, error={error}");
            return default;
        }
    }


    /// <summary>
    /// Pairs a variant ID with a draw weight and optional inclusive step ranges that limit when the
    /// variant may be drawn.
    /// </summary>
    [System.Serializable]
    public class VariantEntry
    {
        [field: SerializeField]
        public string VariantId { get; private set; } = "";

        [field: SerializeField]
        public float Weight { get; private set; } = 1f;

        /// <summary>
        /// FormerlySerializedAs lets values stored under the listed backing-field name load into
        /// this property. The same applies to the list below.
        /// </summary>
        [field: FormerlySerializedAs("<UseBattleStepRanges>k__BackingField")]
        [field: SerializeField]
        [field: Tooltip("开启后仅在指定 step 范围内参与分支抽签；不在范围内时该分支不会被选中")]
        public bool UseEligibleStepRanges { get; private set; }

        [field: FormerlySerializedAs("<BattleOverrideStepRanges>k__BackingField")]
        [field: SerializeField]
        public List<MinMaxInt> EligibleStepRanges { get; private set; } = new List<MinMaxInt>();

        public VariantEntry()
        {
        }

        /// <summary>
        /// Builds a single-range entry. When the flag is off, the passed range is ignored and the
        /// list starts empty.
        /// </summary>
        public VariantEntry(string variantId, float weight = 1f, bool useEligibleStepRange = false,
            MinMaxInt eligibleStepRange = default)
        {
            VariantId = variantId;
            Weight = weight;
            UseEligibleStepRanges = useEligibleStepRange;
            EligibleStepRanges = useEligibleStepRange ? new() { eligibleStepRange } : new();
        }

        /// <summary>
        /// A null range list is replaced with an empty one, so IsEligibleInStep never sees null
        /// from this constructor.
        /// </summary>
        public VariantEntry(string variantId, float weight, bool useEligibleStepRanges,
            List<MinMaxInt> eligibleStepRanges)
        {
            VariantId = variantId;
            Weight = weight;
            UseEligibleStepRanges = useEligibleStepRanges;
            EligibleStepRanges = eligibleStepRanges ?? new List<MinMaxInt>();
        }

        /// <summary>
        /// Checks run in order. The "Default" ID is always eligible. With ranges disabled, every
        /// step is eligible. With ranges enabled but none listed, no step is. Otherwise any
        /// inclusive match wins. For example, with ranges [3..5] and [9..9], steps 5 and 9 pass and
        /// step 6 fails.
        /// </summary>
        public bool IsEligibleInStep(int step)
        {
            if (VariantId == "Default")
            {
                return true;
            }

            if (!UseEligibleStepRanges)
            {
                return true;
            }

            if (EligibleStepRanges == null || EligibleStepRanges.Count == 0)
            {
                return false;
            }

            foreach (var range in EligibleStepRanges)
            {
                if (step >= range.Min && step <= range.Max)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Delegates to IsEligibleInStep, so both names give the same answer for every step.
        /// </summary>
        public bool IsStepInBattleRange(int step)
        {
            return IsEligibleInStep(step);
        }
    }
    
}
