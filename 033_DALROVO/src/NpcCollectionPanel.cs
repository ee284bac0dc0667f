/*
 * Builds and runs the character gallery panel, which has one generated entry per NPC and enemy, a
 * set of splash-type buttons, a portrait image and a CG button. Selecting an entry calls
 * ShowSplashOptions, which loads that character's splash sprites one type at a time, shows a
 * button for each sprite that exists, and displays the first one. The panel shares per-character
 * state across its methods: the current NPC, the current splash type, the loaded sprites and their
 * unlock flags. splashLoadVersion is a generation counter. Each new selection or clear increments
 * it, and any async load that finishes under an older value drops its result. Awake has to run
 * before any display call, because it caches the image's rect, scale and position.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using DALROVO.POBUtilities;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.Scripting.APIUpdating;
using UnityEngine.UI;

namespace DALROVO
{
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class NpcCollectionPanel : BasePanel, IPanelWarmup
    {
        [SerializeField]
        private NpcCollectionElement elementPrefab;
        [SerializeField]
        private Transform npcLayout;
        [SerializeField]
        private Transform enemyLayout;

        //用于显示立绘
        [SerializeField]
        private Image sourceImage;

        [Serializable]
        private struct SplashButtonIconConfig
        {
            public SplashType Type;
            public Sprite Icon;
        }

        [Serializable]
        private struct SplashScaleConfig
        {
            public SplashType Type;

            [Min(0f)]
            public float Scale;
        }

        [SerializeField]
        private Button splashButtonPrefab;
        [SerializeField]
        private Transform splashButtonRoot;
        [SerializeField]
        private SplashButtonIconConfig[] _splashButtonIconConfigs;
        [SerializeField]
        private SplashScaleConfig[] _splashScaleConfigs;

        [SerializeField]
        private Button cgButton;

        /// <summary>
        /// All SplashType enum values, filled once in GenerateCGButton and walked in that order
        /// when buttons are shown and loaded.
        /// </summary>
        private SplashType[] splashTypes;
        private readonly Dictionary<NpcInfo, NpcCollectionElement> elements = new();
        private readonly Dictionary<SplashType, Button> splashButtons = new();
        /// <summary>
        /// Holds only the currently selected NPC's loaded sprites, keyed by type. Types whose
        /// sprite loaded as null are left out, so a lookup miss means there is nothing to show.
        /// </summary>
        private readonly Dictionary<SplashType, Sprite> currentSprites = new();
        /// <summary>
        /// Unlock flags for the current NPC, filled at the same moment as currentSprites. A missing
        /// key counts as locked.
        /// </summary>
        private readonly Dictionary<SplashType, bool> unlockedSplashStates = new();
        private readonly Dictionary<SplashType, Sprite> splashButtonIconMap = new();
        private readonly Dictionary<SplashType, float> splashScaleMap = new();
        private RectTransform sourceRect;
        private Vector3 startScale;
        private Vector2 startAnchoredPos;
        private NpcInfo currentNpcInfo;
        private SplashType currentType;
        /// <summary>
        /// Captured before each await and compared afterwards. A mismatch means the selection
        /// changed or was cleared while the load was running.
        /// </summary>
        private int splashLoadVersion;

        public event Action<NpcInfo> OnNpcSelected;

        public NpcInfo CurrentNpcInfo => currentNpcInfo;

        void Awake()
        {
            GenerateCGButton();
            CacheSplashScales();
            // The original scale and position are captured here, before ShowImage ever touches the
            // rect. ShowImage always rebuilds the scale from startScale, so per-type scales never
            // compound.
            sourceRect = sourceImage.rectTransform;
            startScale = sourceRect.localScale;
            startAnchoredPos = sourceRect.anchoredPosition;
            // With raycasts off, the portrait does not intercept clicks aimed at the buttons it
            // overlaps.
            sourceImage.raycastTarget = false;
            cgButton.onClick.AddListener(HandleShowCG);

            sourceImage.gameObject.SetActive(false);
            cgButton.gameObject.SetActive(false);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            cgButton.onClick.RemoveListener(HandleShowCG);
        }

        public UniTask WarmupAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Creates the elements ahead of time, so the first OnEnter only refreshes them instead
            // of instantiating them.
            GenerateAndUpdateUI();
            return UniTask.CompletedTask;
        }

        public override void OnEnter()
        {
            GenerateAndUpdateUI();

            NpcCollectionElement initialElement = null;
            // A remembered selection is reused only if it lies under this panel and belongs to an
            // element this panel generated. Anything else falls through to the default element.
            if (lastSelected && lastSelected.transform.IsChildOf(transform))
            {
                initialElement = lastSelected.GetComponentInParent<NpcCollectionElement>();
            }

            if (initialElement != null && !IsGeneratedElement(initialElement))
            {
                initialElement = null;
            }

            if (initialElement == null)
            {
                initialElement = GetDefaultElement();
                if (initialElement != null)
                {
                    Selectable selectable = initialElement.GetComponentInChildren<Selectable>(true);
                    // Stores the element's first Selectable, inactive ones included, so navigation
                    // lands on an interactive child. The element's own object is used when it has
                    // none.
                    lastSelected = selectable ? selectable.gameObject : initialElement.gameObject;
                }
            }

            base.OnEnter();

            // The click is replayed only after base.OnEnter, so the initial character's splashes
            // load once the panel has entered.
            if (initialElement != null)
            {
                initialElement.HandleClick();
            }
        }

        public override void OnExit()
        {
            base.OnExit();
            // currentNpcInfo is copied first because ClearCurrentSplashState sets it to null. The
            // copy lets the next OnEnter restore the same element through lastSelected.
            NpcInfo selectedNpcInfo = currentNpcInfo;
            ClearCurrentSplashState();
            if (selectedNpcInfo != null && elements.TryGetValue(selectedNpcInfo, out NpcCollectionElement selectedElement))
            {
                lastSelected = selectedElement.gameObject;
            }
        }

        private NpcCollectionElement GetDefaultElement()
        {
            // Returns the first element still alive in the dictionary's enumeration order.
            // Destroyed entries are skipped, and null comes back when none remain.
            foreach (NpcCollectionElement element in elements.Values)
            {
                if (element)
                {
                    return element;
                }
            }

            return null;
        }

        private bool IsGeneratedElement(NpcCollectionElement element)
        {
            return element != null && elements.ContainsValue(element);
        }

        private void ClearCurrentSplashState()
        {
            // Bumping the version makes any in-flight sprite or CG load discard its result when it
            // resumes.
            splashLoadVersion++;
            currentNpcInfo = null;
            currentSprites.Clear();
            unlockedSplashStates.Clear();
            ShowImage(null, false);
            cgButton.gameObject.SetActive(false);
            foreach (Button button in splashButtons.Values)
            {
                if (button)
                {
                    button.gameObject.SetActive(false);
                }
            }
        }


        void GenerateCGButton()
        {
            // The icon map has to be filled before the loop, because ApplySplashButtonIcon reads
            // it for each new button.
            CacheSplashButtonIcons();
            splashTypes = (SplashType[])Enum.GetValues(typeof(SplashType));

            // Creates one hidden button per enum value. ShowSplashOptionsAsync later reveals only
            // the types that have a sprite for the selected character.
            foreach (SplashType type in splashTypes)
            {
                Button button = Instantiate(splashButtonPrefab, splashButtonRoot);
                button.name = $"SplashButton_{type}";
                button.gameObject.SetActive(false);
                splashButtons[type] = button;
                ApplySplashButtonIcon(button, type);
                SplashType capturedType = type;
                button.onClick.AddListener(() =>
                {
                    OnSplashButtonClicked(capturedType);
                });
            }
            // Hides the template, so only the generated copies can appear.
            splashButtonPrefab.gameObject.SetActive(false);
        }

        private void CacheSplashButtonIcons()
        {
            splashButtonIconMap.Clear();
            if (_splashButtonIconConfigs == null)
            {
                return;
            }

            foreach (SplashButtonIconConfig config in _splashButtonIconConfigs)
            {
                if (config.Icon == null)
                {
                    continue;
                }

                splashButtonIconMap[config.Type] = config.Icon;
            }
        }

        private void CacheSplashScales()
        {
            splashScaleMap.Clear();
            if (_splashScaleConfigs == null)
            {
                return;
            }

            foreach (SplashScaleConfig config in _splashScaleConfigs)
            {
                splashScaleMap[config.Type] = config.Scale;
            }
        }

        private void ApplySplashButtonIcon(Button button, SplashType type)
        {
            if (!splashButtonIconMap.TryGetValue(type, out Sprite icon) || icon == null)
            {
                return;
            }

            Image iconImage = FindSplashButtonIcon(button);
            if (iconImage == null)
            {
                return;
            }

            iconImage.sprite = icon;
        }

        private static Image FindSplashButtonIcon(Button button)
        {
            if (button == null)
            {
                return null;
            }

            // Uses an Image on a child named "Icon" if one exists. Otherwise it takes the first
            // Image under the button, inactive ones and the button's own included.
            Transform iconRoot = button.transform.Find("Icon");
            if (iconRoot && iconRoot.TryGetComponent(out Image namedIcon))
            {
                return namedIcon;
            }

            return button.GetComponentInChildren<Image>(true);
        }


        void GenerateAndUpdateUI()
        {
            // 生成角色标签
            if (elements.Count == 0)
            {
                foreach (NpcInfo info in NPCManager.dialogueConfig.NpcInfos)
                {
                    NpcCollectionElement element = Instantiate(elementPrefab, npcLayout);
                    elements[info] = element;
                }

                foreach (NpcInfo info in NPCManager.dialogueConfig.EnemyInfos)
                {
                    NpcCollectionElement element = Instantiate(elementPrefab, enemyLayout);
                    elements[info] = element;
                }
            }

            elementPrefab.gameObject.SetActive(false);
            foreach (KeyValuePair<NpcInfo, NpcCollectionElement> pair in elements)
            {
                pair.Value.UpdateElement(this, pair.Key);
            }
        }

        public void ShowSplashOptions(NpcInfo info)
        {
            ShowSplashOptionsAsync(info).Forget();
        }

        private async UniTaskVoid ShowSplashOptionsAsync(NpcInfo info)
        {
            if (info == null)
            {
                return;
            }

            // Re-selecting the character already shown does nothing, which avoids reloading and
            // resetting the chosen splash type.
            if (currentNpcInfo == info)
            {
                return;
            }

            // Takes a new generation and resets the display before the first await, so stale
            // sprites never stay on screen while the new ones load.
            int loadVersion = ++splashLoadVersion;
            currentNpcInfo = info;
            OnNpcSelected?.Invoke(info);

            currentSprites.Clear();
            unlockedSplashStates.Clear();
            ShowImage(null, false);
            cgButton.gameObject.SetActive(false);

            SplashType? firstValidType = null;
            foreach (SplashType type in splashTypes)
            {
                splashButtons[type].gameObject.SetActive(false);
            }

            // Loads run one after another in enum order. For example, if the first type returns
            // null and the second returns a sprite, only the second button is shown and it becomes
            // the displayed type.
            foreach (SplashType type in splashTypes)
            {
                Button button = splashButtons[type];

                Sprite sprite = await info.LoadSplashSpriteAsync(type);
                // Stops if another selection or a clear happened during the await, or if the panel
                // was destroyed. The remaining buttons stay hidden.
                if (loadVersion != splashLoadVersion || currentNpcInfo != info || !this)
                {
                    return;
                }

                if (sprite == null)
                {
                    button.gameObject.SetActive(false);
                    continue;
                }

                currentSprites[type] = sprite;
                unlockedSplashStates[type] = IsSplashUnlocked(info, type);
                button.gameObject.SetActive(true);
                firstValidType ??= type;
            }

            if (firstValidType.HasValue)
            {
                currentType = firstValidType.Value;
                ShowImage(currentSprites[currentType], IsCurrentSplashUnlocked());
                UpdateCGButtonState();
            }
            else
            {
                ShowImage(null, false);
                cgButton.gameObject.SetActive(false);
            }
        }

        private void OnSplashButtonClicked(SplashType type)
        {
            // currentType is set before ShowImage because ShowImage reads it to pick the scale.
            // The CG button state is then recomputed for the new type.
            currentType = type;
            if (currentSprites.TryGetValue(type, out Sprite sprite) && sprite)
            {
                bool unlocked = unlockedSplashStates.TryGetValue(type, out bool isUnlocked) && isUnlocked;
                ShowImage(sprite, unlocked);
            }
            else
            {
                ShowImage(null, false);
            }
            UpdateCGButtonState();
        }

        private void UpdateCGButtonState()
        {
            bool hasCG = currentNpcInfo?.GetCG(currentType) != null;
            bool unlocked = IsCurrentSplashUnlocked();
            // The CG button shows only when the current character has a CG for this splash type
            // and that splash is unlocked.
            cgButton.gameObject.SetActive(hasCG && unlocked);
        }

        private void HandleShowCG()
        {
            HandleShowCGAsync().Forget();
        }

        private async UniTaskVoid HandleShowCGAsync()
        {
            if (!IsCurrentSplashUnlocked())
            {
                return;
            }

            CGEntry entry = currentNpcInfo?.GetCG(currentType);
            if (entry == null)
            {
                return;
            }

            // The version is read without incrementing it, so opening a CG does not cancel splash
            // loading. After the await, the trigger goes ahead only if the selection is unchanged,
            // the entry is still the current type's CG, the panel is alive and the sprite loaded.
            int loadVersion = splashLoadVersion;
            Sprite cgSprite = await entry.LoadCgSpriteAsync();
            if (loadVersion != splashLoadVersion || currentNpcInfo?.GetCG(currentType) != entry || !this)
            {
                return;
            }

            if (cgSprite != null)
            {
                ShowCG.Trigger(entry);
            }
        }

        void ShowImage(Sprite sprite, bool isUnlocked)
        {
            bool hasSprite = sprite != null;
            sourceImage.gameObject.SetActive(hasSprite);
            sourceImage.sprite = sprite;
            // An unlocked sprite gets the unlock tint and a locked one is drawn black as a
            // silhouette. White is used when there is no sprite, and the object is hidden in that
            // case anyway.
            sourceImage.color = hasSprite
                ? (isUnlocked ? textConfig.IconUnlockColor : Color.black)
                : Color.white;
            // For example, a startScale of (1,1,1) with a configured scale of 0.8 gives
            // (0.8,0.8,0.8). The position is also reset to its original value each time.
            sourceRect.localScale = startScale * GetScaleForSplashType(currentType);
            sourceRect.anchoredPosition = startAnchoredPos;
        }

        // 获取scale
        private float GetScaleForSplashType(SplashType type)
        {
            return splashScaleMap.TryGetValue(type, out float scale) ? scale : 1f;
        }

        private bool IsCurrentSplashUnlocked()
        {
            return unlockedSplashStates.TryGetValue(currentType, out bool unlocked) && unlocked;
        }

        private bool IsSplashUnlocked(NpcInfo info, SplashType type)
        {
            if (info == null)
            {
                return false;
            }

            // Splashes stay locked until the character's own progress requirement is met, even for
            // initially unlocked types.
            if (!GameProgressManager.CheckProgress(info.ProgressInfo))
            {
                return false;
            }

            string unlockKey = DialogueConfig.GetSplashUnlockKey(info.GetName(), type);
            // Initially unlocked types are also written into the saved unlock collection on every
            // check, so the save records them like earned unlocks.
            if (NPCManager.dialogueConfig.InitialUnlockedSplashTypes.Contains(type))
            {
                //把初始解锁也存进去
                GameProgressManager.SaveData.UnlockedCgs.Add(unlockKey);
                return true;
            }

            return GameProgressManager.SaveData.UnlockedCgs.Contains(unlockKey);
        }
    }
}
