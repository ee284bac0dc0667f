/*
 * Drives one weapon card in a selection screen in one of three modes: picking up a weapon,
 * modifying an owned weapon, or choosing a reroll by press-and-hold. Each Set*Info call first runs
 * Init, then binds a source WeaponStatus and works on a clone of it in CurrentStatus;
 * UpdateContents redraws the title, colors, icon, stats, affix and forge buttons from that clone.
 * In mod mode the upgrade, transform, enhancement and affix-reroll handlers charge resources
 * through DecreaseResourceEvent, edit the clone and send the core a fresh clone through
 * AddWeaponEvent. In reroll mode, Update fills four edge bars while the pointer is held and, once
 * they are full, hands the card to the reroll callback; RefreshRerollStatus and
 * CompleteRerollRequest then redraw the card and clear the pending request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using DALROVO.CoreSystem;
using DALROVO.POBUtilities;
using DALROVO.Weapons;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TelnoLio.UI;

namespace DALROVO.UI
{
    public class WeaponSelectorInfoUI : MonoBehaviour
    {
        /// <summary>
        /// Replaced by status.Clone() on every bind. The handlers edit this object and send the
        /// core a further clone of it, never the object itself.
        /// </summary>
        public WeaponStatus CurrentStatus { get; private set; } = new();
        public Button SelectButton => selectButton;
        /// <summary>
        /// Static, so one subscriber hears picks from every card. Only HandleButtonClick raises it,
        /// only in pickup mode, and it passes the card so the listener can read CurrentStatus.
        /// </summary>
        public static event Action<WeaponSelectorInfoUI> OnWeaponChoice;
        /// <summary>
        /// The status object last bound by a Set*Info call, RefreshRerollStatus or Refresh, as
        /// opposed to the working clone held in CurrentStatus.
        /// </summary>
        internal WeaponStatus BoundStatusSource => boundStatusSource;
        /// <summary>
        /// These config sources are read through their properties on each access rather than cached
        /// on the card.
        /// </summary>
        private static AudioData audioData => ConfigInitSingleton<AudioData>.Current;
        private static WeaponConfig weaponConfig => ConfigInitSingleton<WeaponConfig>.Current;
        private static TextConfig textConfig => POBAssets.TextConfig;
        private static SelectorConfig selectorConfig => POBAssets.SelectorConfig;
        /// <summary>
        /// Threshold for high-grade effects: reroll results at or above it get the punch-and-shake
        /// feedback, and affix buttons receive it for highlighting and soft-locking. The comparison
        /// uses the enum's underlying order.
        /// </summary>
        [SerializeField]private ItemRarity highGradeRarity = ItemRarity.V;
        /// <summary>
        /// Seconds of unscaled time the pointer must stay down before a reroll fires.
        /// UpdateRerollHoldProgress floors it at 0.01 so the division there never uses zero.
        /// </summary>
        [SerializeField]private float rerollHoldDuration = 0.45f;

        /// <summary>
        /// Binds a weapon as a pickup choice. Mode, callback and hold state are reset before the
        /// null check, so even a rejected call leaves the card out of reroll mode with its overlay
        /// hidden. Affix buttons are hidden here because UpdateContents rebuilds them only in mod
        /// mode; forge buttons are hidden here and then re-shown by UpdateForgeButtons for each
        /// applied forge.
        /// </summary>
        public void SetWeaponInfo(WeaponStatus status,string titleText)
        {
            Init();
            isMod = false;
            infoMode = WeaponSelectorInfoMode.PickupChoice;
            onRerollSelected = null;
            CancelRerollHold();
            SetRerollOverlayVisible(false);
            if (status == null || !status.WeaponData)
            {
                Debug.LogWarning("status or weapon data null");
                return;
                
            }

            gameObject.SetActive(true);
            boundStatusSource = status;
            CurrentStatus = status.Clone();
            selectButton.interactable = true;
            buttonSelector.enabled = true;
            // The new badge shows only for weapons not yet recorded as collected.
            newIcon.SetActive(!WeaponUtility.IsWeaponCollected(status.WeaponData));
            foreach (var button in affixButtonsList)
            {
                button.gameObject.SetActive(false);
            }
            foreach (var button in forgeButtonsList)
            {
                button.gameObject.SetActive(false);
            }
            // Kept as a localization key; UpdateContents looks it up in textConfig.UIContent.
            currentTitleLabel = titleText;
            UpdateContents();
            
        }
        /// <summary>
        /// Binds an owned weapon for modification against the given core, whose inventory pays for
        /// and receives every change. The select button is left for UpdateContents to disable, and
        /// the affix buttons are rebuilt there rather than hidden here.
        /// </summary>
        public void SetModInfo(WeaponStatus status,CoreSystem.Core core)
        {
            Init();
            isMod = true;
            infoMode = WeaponSelectorInfoMode.Mod;
            onRerollSelected = null;
            CancelRerollHold();
            SetRerollOverlayVisible(false);
            if (status == null || !status.WeaponData)
            {
                Debug.LogWarning("status or weapon data null");
                return;
            }
            newIcon.SetActive(false);
            targetCore = core;
            
            gameObject.SetActive(true);
            boundStatusSource = status;
            CurrentStatus = status.Clone();
            // Cleared because the mod branch of UpdateContents titles the card with the weapon
            // name alone.
            currentTitleLabel = null;
            UpdateContents();
        }

        /// <summary>
        /// Binds a weapon as one reroll option. On a null status or weapon data it returns before
        /// storing the callback, so an earlier callback stays in place. isRerollReady is forced
        /// true so a freshly bound card accepts a hold at once.
        /// </summary>
        public void SetRerollInfo(WeaponStatus status, CoreSystem.Core core, string titleText, Action<WeaponSelectorInfoUI> onRerollSelected)
        {
            Init();
            isMod = false;
            infoMode = WeaponSelectorInfoMode.RerollChoice;
            CancelRerollHold();
            SetRerollOverlayVisible(false);
            if (status == null || !status.WeaponData)
            {
                Debug.LogWarning("status or weapon data null");
                return;
            }

            newIcon.SetActive(false);
            targetCore = core;
            gameObject.SetActive(true);
            boundStatusSource = status;
            CurrentStatus = status.Clone();
            currentTitleLabel = titleText;
            this.onRerollSelected = onRerollSelected;
            selectButton.interactable = true;
            isRerollReady = true;
            buttonSelector.enabled = true;
            foreach (var button in affixButtonsList)
            {
                button.gameObject.SetActive(false);
            }
            foreach (var button in forgeButtonsList)
            {
                button.gameObject.SetActive(false);
            }
            UpdateContents();
        }

        /// <summary>
        /// Gates hold input for this card. False stops any hold in progress, hides the overlay and
        /// makes the select button non-interactable; true only restores the flag and the button,
        /// leaving the overlay for OnSelect or a new hold to show.
        /// </summary>
        public void SetRerollReady(bool ready)
        {
            isRerollReady = ready;
            if (!ready)
            {
                CancelRerollHold();
                SetRerollOverlayVisible(false);
            }

            if (selectButton)
            {
                selectButton.interactable = ready;
            }
        }

        /// <summary>
        /// Rebinds the card to a new reroll result in place. It does nothing outside reroll mode or
        /// for a null status or missing weapon data.
        /// </summary>
        public void RefreshRerollStatus(WeaponStatus status)
        {
            if (infoMode != WeaponSelectorInfoMode.RerollChoice)
            {
                return;
            }

            if (status == null || !status.WeaponData)
            {
                return;
            }

            // Captured before UpdateContents so the overlay ends up exactly as visible as it was;
            // the icon then plays a short shrink-and-fade recovery.
            var keepOverlayVisible = rerollOverlay && rerollOverlay.activeSelf;
            boundStatusSource = status;
            CurrentStatus = status.Clone();
            UpdateContents();
            SetRerollOverlayVisible(keepOverlayVisible);
            PlayRerollRefreshFeedback();
        }

        /// <summary>
        /// True only when the status and its data exist and the rarity is at or above
        /// highGradeRarity. With the default V, a V result qualifies and any rarity ordered below
        /// it does not.
        /// </summary>
        public bool ShouldPlayRerollQualityFeedback(WeaponStatus status)
        {
            return status?.WeaponData && status.WeaponData.Rarity >= highGradeRarity;
        }

        /// <summary>
        /// Closes the request opened when a hold filled. It clears the pointer and pending flags so
        /// BeginRerollHold accepts a new press, snaps the button to its base scale without a tween,
        /// plays the high-grade effect if the result qualifies, empties the edge bars and hides the
        /// overlay.
        /// </summary>
        public void CompleteRerollRequest(WeaponStatus resultStatus)
        {
            isRerollPointerDown = false;
            isRerollRequestPending = false;
            AnimateRerollHoldScale(false, true);
            if (ShouldPlayRerollQualityFeedback(resultStatus))
            {
                PlayRerollHighQualityFeedback();
            }
            SetRerollHoldProgress(0f);
            SetRerollOverlayVisible(false);
            
        }

        /// <summary>
        /// Abandons any hold, a pending request included, and eases the button back to its base
        /// scale. Killing the flash sequence restores the normal edge alpha through its OnKill.
        /// </summary>
        public void CancelRerollHold()
        {
            isRerollPointerDown = false;
            isRerollRequestPending = false;
            AnimateRerollHoldScale(false);
            rerollChargeFlashSequence?.Kill();
            SetRerollHoldProgress(0f);
        }

        /// <summary>
        /// Pointer-up, exit and cancel land here. Once the hold has filled and the request is
        /// pending, the flags are left alone, so releasing the pointer cannot cancel a reroll
        /// already handed to the callback; the overlay is hidden either way.
        /// </summary>
        private void CancelRerollHoldFromPointer()
        {
            if (!isRerollRequestPending)
            {
                CancelRerollHold();
            }
            SetRerollOverlayVisible(false);
        }


        /// <summary>
        /// Raises the enhancement level by one when the weapon is not equip-blocked and the core
        /// pays the enhancement price.
        /// </summary>
        void HandleEnhancement()
        {
            if (IsCurrentWeaponEquipBlocked())
            {
                return;
            }
            var price = weaponConfig.FinalEnhancePrice(targetCore);
            // Only a result equal to true proceeds; any other result returns before the weapon is
            // touched.
            if(SubjectFuncEvent<DecreaseResourceEvent, CoreSystem.Core, Dictionary<ResourceType, int>, bool>.Trigger(targetCore, price) != true)
            {
                return;
            }
            
            CurrentStatus.AddEnhancementLevel(1);
            // The achievement unlock is requested once the new level reaches the configured
            // threshold, e.g. with threshold 5 it is requested on the step from level 4 to 5 and
            // again on every later step.
            if (POBAchievements.TryGetThreshold(SpecialAchievementType.WeaponEnhanceLevel, out var enhancementAchievement) &&
                CurrentStatus.EnhancementLevel >= enhancementAchievement)
            {
                POBAchievements.Unlock(SpecialAchievementType.WeaponEnhanceLevel);
            }

            
            // The core receives a clone rather than CurrentStatus itself. UpdateContents then
            // redraws prices and hides the enhancement button once the level reaches the rarity's
            // cap.
            SubjectEvent<AddWeaponEvent, CoreSystem.Core, WeaponStatus>.Trigger(targetCore, CurrentStatus.Clone());
            UpdateContents();
            BaseEvent<UIAudioEvent, AudioInfo>.Trigger(audioData.WeaponUpgrade);
        }

        /// <summary>
        /// Compares the forge price with the inventory without charging anything. On success it
        /// opens the forge panel with this core and the current status; on a shortfall it plays the
        /// denied-purchase feedback.
        /// </summary>
        void HandleForge()
        {
            if (IsCurrentWeaponEquipBlocked())
            {
                return;
            }
            var price = weaponConfig.FinalForgePrice(targetCore);
            var playerInventory = targetCore.GetCoreComponent<PlayerInventory>();
            var resources = playerInventory.ResourceInventory.CurrentResources;

            // Every resource in the price must be covered, and a resource absent from the
            // inventory counts as 0, e.g. a price of 3 of a resource the inventory has no entry
            // for fails.
            var affordable = System.Linq.Enumerable.All(price, c =>
                resources.GetValueOrDefault(c.Key) >= c.Value);
            if (!affordable)
            {
                PersistentSingleton<EffectManager>.Instance.PurchaseDeniedFeedBacks();
                return;
            }

            GameplaySelectionPanelRouter.TryOpenWeaponForge(new WeaponForgeRequest(targetCore, CurrentStatus));
        }
        /// <summary>
        /// Replaces the weapon with its configured upgrade target: loads the target data, prepares
        /// that series' affix pool, charges the upgrade price, swaps the data and rolls fresh
        /// affixes. It is async void because it is wired directly to a button click.
        /// </summary>
        private async void HandleUpgrade()
        {
            if (IsCurrentWeaponEquipBlocked())
            {
                return;
            }
            if (CurrentStatus?.WeaponData == null)
            {
                return;
            }

            var sourceWeaponId = CurrentStatus.WeaponData.ID;
            var upgradeWeaponId = CurrentStatus.WeaponData.UpgradeWeaponId;
            if (string.IsNullOrWhiteSpace(upgradeWeaponId))
            {
                return;
            }

            // isRelationshipChangeLoading is shared with HandleTransform, so only one upgrade or
            // transform load runs at a time and clicks during a load are dropped.
            if (isRelationshipChangeLoading)
            {
                return;
            }

            isRelationshipChangeLoading = true;
            try
            {
                var upgradeData = await WeaponDataProvider.LoadWeaponAsync(upgradeWeaponId);
                // During the await the card may have been destroyed, disabled, unbound from its
                // core or rebound to another weapon; any of these ends the upgrade before anything
                // is charged. The ID is compared with the one captured before loading.
                if (!this ||
                    !isActiveAndEnabled ||
                    !targetCore ||
                    CurrentStatus?.WeaponData == null ||
                    CurrentStatus.WeaponData.ID != sourceWeaponId)
                {
                    return;
                }

                if (!upgradeData)
                {
                    return;
                }

                // The target series' affix pool must be ready before GetRandomAffixes below, so
                // the same checks are repeated after this second await.
                await WeaponModDataProvider.EnsureAffixPoolReadyAsync(upgradeData.WeaponSeries);
                if (!this ||
                    !isActiveAndEnabled ||
                    !targetCore ||
                    CurrentStatus?.WeaponData == null ||
                    CurrentStatus.WeaponData.ID != sourceWeaponId)
                {
                    return;
                }

                // The price is read from the current status only after both loads, right before
                // charging.
                var price = CurrentStatus.FinalUpgradePrice(targetCore);
                if (SubjectFuncEvent<DecreaseResourceEvent, CoreSystem.Core, Dictionary<ResourceType, int>, bool>.Trigger(targetCore, price) != true)
                {
                    return;
                }

                CurrentStatus.SetData(upgradeData);
                CurrentStatus.GetRandomAffixes(true);
                SubjectEvent<AddWeaponEvent, CoreSystem.Core, WeaponStatus>.Trigger(targetCore, CurrentStatus.Clone());
                UpdateContents();
                BaseEvent<UIAudioEvent, AudioInfo>.Trigger(audioData.WeaponUpgrade);
            }
            finally
            {
                // Runs on every exit, early returns and exceptions included, so the flag cannot
                // stay set and block later upgrades or transforms.
                isRelationshipChangeLoading = false;
            }
        }

        /// <summary>
        /// Same flow as HandleUpgrade for the transform target, with a single load, no affix-pool
        /// preparation and no GetRandomAffixes call after SetData.
        /// </summary>
        private async void HandleTransform()
        {
            if (IsCurrentWeaponEquipBlocked())
            {
                return;
            }
            if (CurrentStatus?.WeaponData == null)
            {
                return;
            }

            var sourceWeaponId = CurrentStatus.WeaponData.ID;
            var transformWeaponId = CurrentStatus.WeaponData.TransformWeaponId;
            if (string.IsNullOrWhiteSpace(transformWeaponId))
            {
                return;
            }

            if (isRelationshipChangeLoading)
            {
                return;
            }

            isRelationshipChangeLoading = true;
            try
            {
                var targetWeapon = await WeaponDataProvider.LoadWeaponAsync(transformWeaponId);
                if (!this ||
                    !isActiveAndEnabled ||
                    !targetCore ||
                    CurrentStatus?.WeaponData == null ||
                    CurrentStatus.WeaponData.ID != sourceWeaponId)
                {
                    return;
                }

                if (!targetWeapon)
                {
                    return;
                }

                var price = CurrentStatus.FinalTransformPrice(targetCore);
                if (SubjectFuncEvent<DecreaseResourceEvent, CoreSystem.Core, Dictionary<ResourceType, int>, bool>.Trigger(targetCore, price) != true)
                {
                    return;
                }

                CurrentStatus.SetData(targetWeapon);
                SubjectEvent<AddWeaponEvent, CoreSystem.Core, WeaponStatus>.Trigger(targetCore, CurrentStatus.Clone());
                UpdateContents();
                BaseEvent<UIAudioEvent, AudioInfo>.Trigger(audioData.WeaponUpgrade);
            }
            finally
            {
                isRelationshipChangeLoading = false;
            }
        }

        /// <summary>
        /// Callback handed to each affix slot button; it starts the async reroll and discards its
        /// UniTask with Forget.
        /// </summary>
        void HandleAffixesReRoll(int index,TMP_Text text)
        {
            HandleAffixesReRollAsync(index, text).Forget();
        }

        /// <summary>
        /// Rerolls the affix at index, or appends one when index is the trailing add slot. The
        /// status object, core and weapon ID are captured before awaiting the affix pool, and the
        /// method aborts if any of them changed meanwhile.
        /// </summary>
        private async Cysharp.Threading.Tasks.UniTaskVoid HandleAffixesReRollAsync(int index,TMP_Text text)
        {
            if (IsCurrentWeaponEquipBlocked())
            {
                return;
            }
            if (CurrentStatus?.WeaponData == null)
            {
                return;
            }

            // Only one affix reroll runs at a time per card; clicks on any slot are ignored while
            // one is loading.
            if (isAffixRerollLoading)
            {
                return;
            }

            var requestedStatus = CurrentStatus;
            var requestedCore = targetCore;
            var sourceWeaponId = CurrentStatus.WeaponData.ID;
            isAffixRerollLoading = true;
            try
            {
                await WeaponModDataProvider.EnsureAffixPoolReadyAsync(CurrentStatus.WeaponData.WeaponSeries);
                // Unlike the upgrade path, this compares the CurrentStatus object itself, so a
                // Refresh or rebind that installs a new clone during the await also aborts.
                if (!this ||
                    !isActiveAndEnabled ||
                    CurrentStatus != requestedStatus ||
                    targetCore != requestedCore ||
                    CurrentStatus?.WeaponData == null ||
                    CurrentStatus.WeaponData.ID != sourceWeaponId)
                {
                    return;
                }

                var currentAffixes = CurrentStatus.RuntimeRandomAffixes;
                // Rejects appending past the cap: with max 3 and 3 affixes, index 3 returns here;
                // with 2 affixes, index 2 passes and appends, and any index below the count
                // replaces.
                if (index >= currentAffixes.Count && currentAffixes.Count >= GetMaxAffixCount())
                {
                    return;
                }

                var price = weaponConfig.FinalReAffixesPrice(targetCore);
                if (SubjectFuncEvent<DecreaseResourceEvent, CoreSystem.Core, Dictionary<ResourceType, int>, bool>.Trigger(targetCore, price) != true)
                {
                    return;
                }

                // Draws one candidate from the series pool; a null result ends the method without
                // editing the affix list.
                var newAffix = CurrentStatus.SelectAffixes(1).FirstOrDefault();
                if (!newAffix)
                {
                    return;
                }
                var newInstance = new AffixInstance(newAffix);
                if (index >= 0 && index < affixButtonsList.Count)
                {
                    // The index is range-checked because the pooled buttons are kept apart from
                    // the affix list.
                    affixButtonsList[index].TrySoftLockFor(newAffix, highGradeRarity);
                }

                if (index >= currentAffixes.Count)
                {
                    currentAffixes.Add(newInstance);
                }
                else
                {
                    currentAffixes[index] = newInstance;
                }

                SubjectEvent<AddWeaponEvent, CoreSystem.Core, WeaponStatus>.Trigger(targetCore, CurrentStatus.Clone());
                // The clicked button's label is set directly, then UpdateContents reinitializes
                // every affix button from the new list.
                text.text = LocalizationUtilities.GetAffixesText(newAffix);
                UpdateContents();
                // Exclusive affixes have their own sound; all others use the sound for their
                // rarity.
                BaseEvent<UIAudioEvent, AudioInfo>.Trigger(newAffix.AffixesType == AffixesType.Exclusive ? audioData.SpecialAffixes : audioData.GetRarityAudio(newAffix.Rarity));
            }
            finally
            {
                isAffixRerollLoading = false;
            }
        }
        /// <summary>
        /// Each paid action checks this first, against the current clone and core.
        /// </summary>
        bool IsCurrentWeaponEquipBlocked()
        {
            return WeaponEquipPolicy.IsBlocked(targetCore, CurrentStatus);
        }

        /// <summary>
        /// Redraws the whole card from CurrentStatus and isMod. It reads CurrentStatus.WeaponData
        /// without a null check, so it relies on the binding methods having rejected statuses
        /// without data.
        /// </summary>
        void UpdateContents()
        {
            var currentIsMod = isMod;
            
            modLayout.SetActive(isMod);
            var weaponName = CurrentStatus.GetWeaponDisplayName();
            // Title rules: mod mode shows the name alone, or empty if it is null; other modes with
            // a label show the localized label followed by " · name" when a name exists; with no
            // label the previous title text stays.
            if (isMod)
            {
                title.text = weaponName ?? string.Empty;
            }
            else if (!string.IsNullOrEmpty(currentTitleLabel))
            {
                var photoLabel = LocalizationUtilities.GetText(textConfig.UIContent, currentTitleLabel);
                title.text = string.IsNullOrEmpty(weaponName)
                    ? photoLabel
                    : $"<color=white>{photoLabel}</color> · {weaponName}";
            }
            // RarityImages maps a rarity to a color, used here for the border and rarity image and
            // in OnSelect for the selection tint.
            border.color = textConfig.RarityImages[CurrentStatus.WeaponData.Rarity];
            weaponRarity.color = textConfig.RarityImages[CurrentStatus.WeaponData.Rarity];
            // The selection tint is cleared on every redraw; OnSelect fades it back in.
            selectImage.color = Color.clear;
            if (currentIsMod)
            {
                // In mod mode the card itself cannot be selected; only its action buttons react.
                selectButton.interactable = false;
                buttonSelector.enabled = false;
                UpdateAffixesButton();
                
                var transformAvailable = !string.IsNullOrWhiteSpace(CurrentStatus.WeaponData.TransformWeaponId);
                SetCanvasGroupVisibility(transformCanvas,transformAvailable);
                if (transformAvailable)
                {
                    transformText.text = (CurrentStatus.FinalTransformPrice(targetCore).ResourceString(color:textConfig.CurrentColor) + " " +
                                          LocalizationUtilities.GetText(textConfig.UIContent, "Transform")).StringColor(textConfig.CurrentColor);    
                }

                var upgradeAvailable = !string.IsNullOrWhiteSpace(CurrentStatus.WeaponData.UpgradeWeaponId);
                SetCanvasGroupVisibility(upgradeCanvas,upgradeAvailable);
                if (upgradeAvailable)
                {
                    upgradeText.text = (CurrentStatus.FinalUpgradePrice(targetCore).ResourceString(color:textConfig.CurrentColor) + " " +
                                        LocalizationUtilities.GetText(textConfig.UIContent, "Upgrade")).StringColor(textConfig.CurrentColor);
                }

                // Enhancement appears only when the enabling talent is owned and the level is
                // below the rarity's cap.
                var enhancementEnabled = targetCore.GetCoreComponent<PlayerInventory>().TalentInventory.ContainTalent(ConfigInitSingleton<TalentConfig>.Current.EnableEnhanceTalent);
                var canEnhance = enhancementEnabled && CurrentStatus.EnhancementLevel < weaponConfig.GetMaxEnhancementLevel(CurrentStatus.WeaponData.Rarity);
                SetCanvasGroupVisibility(enhancementCanvas,canEnhance);
                if (canEnhance)
                {
                    var price = weaponConfig.FinalEnhancePrice(targetCore);
                    enhancementText.text = (price.ResourceString(color:textConfig.CurrentColor) + " " +
                                            LocalizationUtilities.GetText(textConfig.UIContent, "Enhancement")).StringColor(textConfig.CurrentColor);
                }

                if (forgeCanvas)
                {
                    // A null forge list counts as 0 applied forges. The cap depends on enhancement
                    // level as well as rarity, so enhancing can reveal the forge button.
                    var currentForgeCount = CurrentStatus.AppliedForges?.Count ?? 0;
                    var maxForge = weaponConfig.GetMaxForgeCount(CurrentStatus.EnhancementLevel, CurrentStatus.WeaponData.Rarity);
                    var canForge = currentForgeCount < maxForge && CurrentStatus.HasAvailableForges();
                    SetCanvasGroupVisibility(forgeCanvas, canForge);
                    if (canForge)
                    {
                        var price = weaponConfig.FinalForgePrice(targetCore);
                        forgeText.text = (price.ResourceString(color: textConfig.CurrentColor) + " " +
                                          LocalizationUtilities.GetText(textConfig.UIContent, "Forge")).StringColor(textConfig.CurrentColor);
                    }
                }
            }
            else
            {
                // Outside mod mode every action button is hidden; the affix buttons are not
                // touched here, which is why the binding methods hide them.
                SetCanvasGroupVisibility(transformCanvas,false);
                SetCanvasGroupVisibility(upgradeCanvas,false);
                SetCanvasGroupVisibility(enhancementCanvas,false);
                if (forgeCanvas)
                {
                    forgeCanvas.SetActive(false);
                }
            }
            
            weaponIcon.sprite = CurrentStatus.WeaponData.PickupSprite;
            weaponStats.text = CurrentStatus.GetWeaponStatusText(currentIsMod);

            // Forge buttons are rebuilt in every mode, unlike affix buttons, and both layouts are
            // refreshed after their children change.
            UpdateRerollOverlay();
            UpdateForgeButtons();
            affixButtonsParent.UpdateLayout();
            if (forgeButtonsParent)
            {
                forgeButtonsParent.UpdateLayout();
            }
 
            
        }

        /// <summary>
        /// Re-clones from the bound source and redraws. Outside mod mode, or when the inventory
        /// lookup fails, the existing source is kept; if the source has no weapon data,
        /// CurrentStatus stays as it is and is only redrawn.
        /// </summary>
        public void Refresh()
        {
            // 回写：背包里同 type 的条目可能已被替换为强化结果，回写以保持绑定一致
            if (isMod
                && targetCore
                && boundStatusSource != null
                && boundStatusSource.WeaponData
                && targetCore.GetCoreComponent<PlayerInventory>().WeaponInventory.CurrentStatus
                        .TryGetValue(boundStatusSource.WeaponData.WeaponType, out var latest)
                && latest != null)
            {
                boundStatusSource = latest;
            }
            if (boundStatusSource != null && boundStatusSource.WeaponData)
            {
                CurrentStatus = boundStatusSource.Clone();
            }
            UpdateContents();
        }

        /// <summary>
        /// Pools the forge slot buttons, covering whichever is larger, applied forges or slot
        /// icons. Example: 1 forge and 3 icons give slots 0 to 2; slot 0 shows the forge with icon
        /// 0, and slots 1 and 2 are created if needed and hidden.
        /// </summary>
        void UpdateForgeButtons()
        {
            if (!forgeButtonsParent || !forgeButtonPrefab)
            {
                return;
            }

            var forges = CurrentStatus.AppliedForges;
            var currentLength = forges?.Count ?? 0;
            var slotIconCount = forgeSlotIcons?.Length ?? 0;
            var index = 0;
            var totalSlots = Mathf.Max(currentLength, slotIconCount);

            for (; index < totalSlots; index++)
            {
                WeaponForgeButton button;
                if (index < forgeButtonsList.Count)
                {
                    button = forgeButtonsList[index];
                }
                else
                {
                    var newButton = Instantiate(forgeButtonPrefab, forgeButtonsParent);
                    button = newButton.GetComponent<WeaponForgeButton>();
                    forgeButtonsList.Add(button);
                }

                // A null entry in the forge list hides its slot, and a forge past the end of the
                // icon array gets a null icon.
                if (index < currentLength && forges[index])
                {
                    var slotIcon = forgeSlotIcons != null && index < forgeSlotIcons.Length
                        ? forgeSlotIcons[index]
                        : null;
                    button.Initialize(forges[index], slotIcon);
                    button.gameObject.SetActive(true);
                }
                else
                {
                    button.gameObject.SetActive(false);
                }
            }

            // 多余的按钮留 inactive
            for (var i = totalSlots; i < forgeButtonsList.Count; i++)
            {
                forgeButtonsList[i].gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Shows or hides an action panel by activating its GameObject.
        /// </summary>
        void SetCanvasGroupVisibility(GameObject obj, bool active)
        {
            obj.gameObject.SetActive(active);
        }

        /// <summary>
        /// Uses the serialized overlay when one is assigned, restyling it and adding charge edges;
        /// otherwise it builds one as a child of the select button. Without a select button
        /// RectTransform no overlay exists and the reroll visuals stay inert.
        /// </summary>
        private void EnsureRerollOverlay()
        {
            if (rerollOverlay)
            {
                rerollOverlayImage = rerollOverlay.GetComponent<Image>();
                ConfigureRerollOverlayRect(rerollOverlay.transform as RectTransform);
                ConfigureRerollOverlayImage();
                EnsureRerollChargeEdges(rerollOverlay.transform as RectTransform);
                return;
            }

            if (!selectButton)
            {
                return;
            }

            var buttonRect = selectButton.transform as RectTransform;
            if (!buttonRect)
            {
                return;
            }

            var overlayObject = new GameObject("RerollOverlay", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            var overlayRect = (RectTransform)overlayObject.transform;
            overlayRect.SetParent(buttonRect, false);
            ConfigureRerollOverlayRect(overlayRect);
            // Last sibling so it draws above the button's own children.
            overlayRect.SetAsLastSibling();
            var overlayImage = overlayObject.GetComponent<Image>();
            rerollOverlay = overlayObject;
            rerollOverlayImage = overlayImage;
            ConfigureRerollOverlayImage();
            EnsureRerollChargeEdges(overlayRect);
            // The icon label holds the prompt text; the price label starts empty and is filled by
            // UpdateRerollOverlay. The anchors place the prompt slightly above center and the
            // price below it.
            rerollOverlayIcon = CreateRerollOverlayText(overlayRect, "RerollIcon", RerollOverlayPrompt, 36f, new Vector2(0.5f, 0.58f));
            rerollOverlayPrice = CreateRerollOverlayText(overlayRect, "RerollPrice", string.Empty, 20f, new Vector2(0.5f, 0.38f));
            // Starts hidden; SetRerollOverlayVisible also keeps it hidden outside reroll mode.
            SetRerollOverlayVisible(false);
        }

        /// <summary>
        /// Stretches the overlay over the button, inset 8 units on every side.
        /// </summary>
        private static void ConfigureRerollOverlayRect(RectTransform rect)
        {
            if (!rect)
            {
                return;
            }

            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(RerollOverlayInset, RerollOverlayInset);
            rect.offsetMax = new Vector2(-RerollOverlayInset, -RerollOverlayInset);
        }

        /// <summary>
        /// Borrows the button's sprite style with a translucent black tint. raycastTarget is off so
        /// the overlay never takes pointer events away from the button's EventTrigger.
        /// </summary>
        private void ConfigureRerollOverlayImage()
        {
            if (!rerollOverlayImage)
            {
                return;
            }

            CopyRerollImageStyle(rerollOverlayImage, RerollOverlayTint);
            rerollOverlayImage.raycastTarget = false;
        }

        /// <summary>
        /// Finds or creates the four edge images by name under the overlay, so a scene-authored
        /// overlay reuses edges it already has instead of getting duplicates. Array slots follow
        /// RerollChargeEdgeNames: top, right, bottom, left.
        /// </summary>
        private void EnsureRerollChargeEdges(RectTransform parent)
        {
            if (!parent)
            {
                return;
            }

            for (var i = 0; i < RerollChargeEdgeNames.Length; i++)
            {
                var existing = parent.Find(RerollChargeEdgeNames[i]);
                if (existing)
                {
                    rerollChargeEdges[i] = existing.GetComponent<Image>();
                    rerollChargeEdgeRects[i] = existing as RectTransform;
                }

                if (!rerollChargeEdges[i])
                {
                    var edgeObject = new GameObject(RerollChargeEdgeNames[i], typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                    var edgeRect = (RectTransform)edgeObject.transform;
                    edgeRect.SetParent(parent, false);
                    // First sibling so the edges render beneath the prompt and price labels.
                    edgeRect.SetAsFirstSibling();
                    rerollChargeEdgeRects[i] = edgeRect;
                    rerollChargeEdges[i] = edgeObject.GetComponent<Image>();
                }
                else if (!rerollChargeEdgeRects[i])
                {
                    rerollChargeEdgeRects[i] = rerollChargeEdges[i].rectTransform;
                }

                ConfigureRerollChargeEdge(rerollChargeEdges[i]);
            }

            // Applies the stored progress to the found or created rects so they match the current
            // hold state.
            SetRerollHoldProgress(rerollHoldProgress);
        }

        /// <summary>
        /// Edges start as plain, hidden rectangles that ignore raycasts; UpdateRerollChargeEdge
        /// enables each one once its share of progress is above 0.
        /// </summary>
        private static void ConfigureRerollChargeEdge(Image edge)
        {
            if (!edge)
            {
                return;
            }

            edge.sprite = null;
            edge.type = Image.Type.Simple;
            edge.raycastTarget = false;
            edge.enabled = false;
        }

        /// <summary>
        /// Prefers the select button's target graphic, then selectImage, as the style source.
        /// Copying sprite, type, aspect and pixels-per-unit carries a sliced or rounded button
        /// shape over to the overlay; with neither source present only the type and color are set.
        /// </summary>
        private void CopyRerollImageStyle(Image target, Color color)
        {
            if (!target)
            {
                return;
            }

            Image source = null;
            if (selectButton != null && selectButton.targetGraphic is Image targetImage)
            {
                source = targetImage;
            }

            if (source == null)
            {
                source = selectImage;
            }

            if (source != null)
            {
                target.sprite = source.sprite;
                target.type = source.type;
                target.preserveAspect = source.preserveAspect;
                target.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
            }
            else
            {
                target.type = Image.Type.Simple;
            }

            target.color = color;
        }

        /// <summary>
        /// Edges always use the current theme color; only alpha varies, 0.86 normally and 1 during
        /// the completion flash.
        /// </summary>
        private void UpdateRerollChargeColors(float alpha = RerollChargeAlpha)
        {
            var color = textConfig.CurrentColor;
            color.a = alpha;
            foreach (var edge in rerollChargeEdges)
            {
                if (edge)
                {
                    edge.color = color;
                }
            }
        }

        /// <summary>
        /// Hooks pointer down, up, exit and cancel on the select button through an EventTrigger,
        /// adding one if absent. Entries are appended on each call, and Init reaches this only on
        /// its first pass.
        /// </summary>
        private void EnsureRerollHoldEvents()
        {
            if (!selectButton)
            {
                return;
            }

            var trigger = selectButton.GetComponent<EventTrigger>();
            if (!trigger)
            {
                trigger = selectButton.gameObject.AddComponent<EventTrigger>();
            }

            AddRerollHoldEvent(trigger, EventTriggerType.PointerDown, _ => BeginRerollHold());
            AddRerollHoldEvent(trigger, EventTriggerType.PointerUp, _ => CancelRerollHoldFromPointer());
            AddRerollHoldEvent(trigger, EventTriggerType.PointerExit, _ => CancelRerollHoldFromPointer());
            AddRerollHoldEvent(trigger, EventTriggerType.Cancel, _ => CancelRerollHoldFromPointer());
        }

        /// <summary>
        /// Wraps the callback in a listener on a new entry for one event type.
        /// </summary>
        private static void AddRerollHoldEvent(EventTrigger trigger, EventTriggerType eventType, Action<BaseEventData> callback)
        {
            var entry = new EventTrigger.Entry { eventID = eventType };
            entry.callback.AddListener(data => callback(data));
            trigger.triggers.Add(entry);
        }

        /// <summary>
        /// Starts a hold only in reroll mode, with weapon data bound, while ready and with no
        /// request pending. Progress restarts from 0 on each press, so releasing early discards a
        /// partial charge.
        /// </summary>
        private void BeginRerollHold()
        {
            if (infoMode != WeaponSelectorInfoMode.RerollChoice)
            {
                return;
            }

            if (CurrentStatus == null || !CurrentStatus.WeaponData)
            {
                return;
            }

            if (!isRerollReady)
            {
                return;
            }

            if (isRerollRequestPending)
            {
                return;
            }

            isRerollPointerDown = true;
            SetRerollHoldProgress(0f);
            AnimateRerollHoldScale(true);
            SetRerollOverlayVisible(true);
            UpdateRerollOverlay();
        }

        /// <summary>
        /// Called every frame from Update; it does nothing unless a hold is active and no request
        /// is pending.
        /// </summary>
        private void UpdateRerollHoldProgress()
        {
            if (infoMode != WeaponSelectorInfoMode.RerollChoice)
            {
                return;
            }

            if (!isRerollPointerDown || isRerollRequestPending)
            {
                return;
            }

            // Unscaled time keeps charging while the game is paused. Example: a 0.45 s duration at
            // 60 fps adds about 0.037 per frame, so the bar fills in about 27 frames.
            rerollHoldProgress += Time.unscaledDeltaTime / Mathf.Max(0.01f, rerollHoldDuration);
            SetRerollHoldProgress(rerollHoldProgress);
            if (rerollHoldProgress < 1f)
            {
                return;
            }

            // Pending is set before the callback, so pointer events or later frames cannot start a
            // second request; it stays set until CompleteRerollRequest or CancelRerollHold.
            isRerollRequestPending = true;
            isRerollPointerDown = false;
            SetRerollHoldProgress(1f);
            PlayRerollChargeCompleteFlash();
            AnimateRerollHoldScale(false, true);
            SetRerollOverlayVisible(false);
            onRerollSelected?.Invoke(this);
        }

        /// <summary>
        /// Clamps progress to 0 through 1 and splits it into four quarters, one per edge. Example:
        /// 0.6 scales to 2.4, giving top 1, right 1, bottom 0.4 and left 0, so the bar runs
        /// clockwise from the top-left corner.
        /// </summary>
        private void SetRerollHoldProgress(float progress)
        {
            rerollHoldProgress = Mathf.Clamp01(progress);
            UpdateRerollChargeColors(RerollChargeAlpha);
            var scaledProgress = rerollHoldProgress * 4f;
            for (var i = 0; i < rerollChargeEdges.Length; i++)
            {
                UpdateRerollChargeEdge(i, Mathf.Clamp01(scaledProgress - i));
            }
        }

        /// <summary>
        /// Each case anchors a bar of fixed thickness along one side and stretches its length by
        /// edgeProgress: the top grows left to right, the right top to bottom, the bottom right to
        /// left and the left bottom to top.
        /// </summary>
        private void UpdateRerollChargeEdge(int index, float edgeProgress)
        {
            if (index < 0 || index >= rerollChargeEdges.Length)
            {
                return;
            }

            if (!rerollChargeEdges[index] || !rerollChargeEdgeRects[index])
            {
                return;
            }

            rerollChargeEdges[index].enabled = edgeProgress > 0f;
            var rect = rerollChargeEdgeRects[index];
            switch (index)
            {
                case 0:
                    rect.anchorMin = new Vector2(0f, 1f);
                    rect.anchorMax = new Vector2(edgeProgress, 1f);
                    rect.offsetMin = new Vector2(0f, -RerollChargeEdgeThickness);
                    rect.offsetMax = Vector2.zero;
                    break;
                case 1:
                    rect.anchorMin = new Vector2(1f, 1f - edgeProgress);
                    rect.anchorMax = Vector2.one;
                    rect.offsetMin = new Vector2(-RerollChargeEdgeThickness, 0f);
                    rect.offsetMax = Vector2.zero;
                    break;
                case 2:
                    rect.anchorMin = new Vector2(1f - edgeProgress, 0f);
                    rect.anchorMax = Vector2.right;
                    rect.offsetMin = Vector2.zero;
                    rect.offsetMax = new Vector2(0f, RerollChargeEdgeThickness);
                    break;
                case 3:
                    rect.anchorMin = Vector2.zero;
                    rect.anchorMax = new Vector2(0f, edgeProgress);
                    rect.offsetMin = Vector2.zero;
                    rect.offsetMax = new Vector2(RerollChargeEdgeThickness, 0f);
                    break;
            }
        }

        /// <summary>
        /// Shrinks the select button to 98% while held and restores it on release. The base scale
        /// is captured on the first press and cleared only when a release finishes, so pressing
        /// again during the release tween reuses the original scale rather than a partly shrunk
        /// one; a release with no captured base does nothing.
        /// </summary>
        private void AnimateRerollHoldScale(bool pressed, bool immediate = false)
        {
            var rect = selectButton ? selectButton.transform as RectTransform : null;
            if (!rect)
            {
                return;
            }

            if (pressed && !hasRerollHoldBaseScale)
            {
                rerollHoldBaseScale = rect.localScale;
                hasRerollHoldBaseScale = true;
            }
            else if (!pressed && !hasRerollHoldBaseScale)
            {
                return;
            }

            var targetScale = pressed
                ? new Vector3(rerollHoldBaseScale.x * RerollHoldPressedScale, rerollHoldBaseScale.y * RerollHoldPressedScale, rerollHoldBaseScale.z)
                : rerollHoldBaseScale;
            // The old tween's OnKill nulls the field before the new tween is stored.
            rerollHoldScaleTween?.Kill();
            if (immediate)
            {
                rect.localScale = targetScale;
                if (!pressed)
                {
                    hasRerollHoldBaseScale = false;
                }
                return;
            }

            // The press eases in over 0.08 s and the release over 0.1 s, both on unscaled time.
            rerollHoldScaleTween = rect.DOScale(targetScale, pressed ? 0.08f : RerollRefreshFeedbackDuration)
                .SetEase(Ease.OutSine)
                .SetUpdate(true)
                .OnComplete(() =>
                {
                    if (!pressed)
                    {
                        hasRerollHoldBaseScale = false;
                    }
                })
                .OnKill(() => rerollHoldScaleTween = null);
        }

        /// <summary>
        /// Flashes the edges to full alpha for 0.05 s of unscaled time. OnKill also restores normal
        /// alpha, so cutting the sequence short cannot leave the edges bright.
        /// </summary>
        private void PlayRerollChargeCompleteFlash()
        {
            rerollChargeFlashSequence?.Kill();
            UpdateRerollChargeColors(RerollChargeFlashAlpha);
            rerollChargeFlashSequence = DOTween.Sequence()
                .SetUpdate(true)
                .AppendInterval(0.05f)
                .AppendCallback(() => UpdateRerollChargeColors(RerollChargeAlpha))
                .OnKill(() => UpdateRerollChargeColors(RerollChargeAlpha));
        }

        /// <summary>
        /// Shrinks the icon to 97% and fades it to at most 0.45 alpha, then eases both back over
        /// 0.1 s. The previous sequence is killed first so its OnKill restores the resting values
        /// before they are captured here.
        /// </summary>
        private void PlayRerollRefreshFeedback()
        {
            if (!weaponIcon)
            {
                return;
            }

            var rect = weaponIcon.rectTransform;
            if (!rect)
            {
                return;
            }

            rerollRefreshFeedbackSequence?.Kill();
            // Stops any other tweens on the icon so they cannot fight this one.
            rect.DOKill();
            weaponIcon.DOKill();
            var originalScale = rect.localScale;
            var originalColor = weaponIcon.color;
            var fadedColor = originalColor;
            fadedColor.a = Mathf.Min(originalColor.a, 0.45f);
            rect.localScale = new Vector3(originalScale.x * 0.97f, originalScale.y * 0.97f, originalScale.z);
            weaponIcon.color = fadedColor;
            rerollRefreshFeedbackSequence = DOTween.Sequence()
                .SetUpdate(true)
                .Join(rect.DOScale(originalScale, RerollRefreshFeedbackDuration).SetEase(Ease.OutSine))
                .Join(weaponIcon.DOFade(originalColor.a, RerollRefreshFeedbackDuration).SetEase(Ease.OutSine))
                .OnKill(() =>
                {
                    if (rect)
                    {
                        rect.localScale = originalScale;
                    }

                    if (weaponIcon)
                    {
                        weaponIcon.color = originalColor;
                    }
                });
        }

        /// <summary>
        /// Punches the scale and shakes the position of the select button, or of the card when
        /// there is none, for 0.28 s. Both OnKill and OnComplete put scale and position back, so
        /// the shake leaves no offset.
        /// </summary>
        private void PlayRerollHighQualityFeedback()
        {
            var rect = selectButton ? selectButton.transform as RectTransform : transform as RectTransform;
            if (!rect)
            {
                return;
            }

            rerollQualityFeedbackSequence?.Kill();
            // Every tween on the rect, a hold scale tween included, is stopped before the base
            // values are read.
            rect.DOKill();
            var originalScale = rect.localScale;
            var originalAnchoredPos = rect.anchoredPosition;
            rerollQualityFeedbackSequence = DOTween.Sequence()
                .SetUpdate(true)
                .Join(rect.DOPunchScale(new Vector3(0.05f, 0.05f, 0f), 0.28f, 8, 0.75f))
                .Join(rect.DOShakeAnchorPos(0.28f, 6f, 12, 90f, false, true))
                .OnKill(() =>
                {
                    rect.localScale = originalScale;
                    rect.anchoredPosition = originalAnchoredPos;
                })
                .OnComplete(() =>
                {
                    rect.localScale = originalScale;
                    rect.anchoredPosition = originalAnchoredPos;
                });
        }

        /// <summary>
        /// Builds a centered, non-wrapping white label of fixed 260 by 56 size, anchored at one
        /// point of the parent and using the current language font; like the rest of the overlay it
        /// ignores raycasts.
        /// </summary>
        private static TMP_Text CreateRerollOverlayText(RectTransform parent, string objectName, string text, float fontSize, Vector2 anchor)
        {
            var textObject = new GameObject(objectName, typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
            var rect = (RectTransform)textObject.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = anchor;
            rect.anchorMax = anchor;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = new Vector2(260f, 56f);
            var label = textObject.GetComponent<TextMeshProUGUI>();
            LocalizedUIFontManager.ApplyCurrentLanguageFontToText(label);
            label.text = text;
            label.fontSize = fontSize;
            label.alignment = TextAlignmentOptions.Center;
            label.color = Color.white;
            label.raycastTarget = false;
            label.enableWordWrapping = false;
            return label;
        }

        /// <summary>
        /// Refreshes the overlay text in reroll mode only. The price label shows the affix reroll
        /// price for the bound core, or stays empty when there is no core or the price has no
        /// entries.
        /// </summary>
        private void UpdateRerollOverlay()
        {
            if (infoMode != WeaponSelectorInfoMode.RerollChoice || !rerollOverlay)
            {
                return;
            }

            if (rerollOverlayIcon)
            {
                rerollOverlayIcon.text = RerollOverlayPrompt;
            }

            if (!rerollOverlayPrice)
            {
                return;
            }

            var price = targetCore ? weaponConfig.FinalReAffixesPrice(targetCore) : null;
            rerollOverlayPrice.text = price != null && price.Count > 0 ? price.ResourceString() : string.Empty;
            UpdateRerollChargeColors(RerollChargeAlpha);
        }

        /// <summary>
        /// Requests to show are honored only in reroll mode, so callers in other modes can call
        /// this freely and the overlay stays hidden.
        /// </summary>
        private void SetRerollOverlayVisible(bool visible)
        {
            if (rerollOverlay)
            {
                rerollOverlay.SetActive(visible && infoMode == WeaponSelectorInfoMode.RerollChoice);
            }
        }

        /// <summary>
        /// Fades the selection tint to the rarity color over 0.3 s of unscaled time and, when
        /// reroll input is ready, shows the overlay as a hint.
        /// </summary>
        void OnSelect()
        {
            selectImage.DOColor(textConfig.RarityImages[CurrentStatus.WeaponData.Rarity], 0.3f).SetUpdate(true);
            if (isRerollReady)
            {
                SetRerollOverlayVisible(true);
            }
        }

        /// <summary>
        /// Losing selection also abandons any hold in progress, a pending request included.
        /// </summary>
        void OnDeselect()
        {
            selectImage.DOColor(Color.clear, 0.3f).SetUpdate(true);
            CancelRerollHold();
            SetRerollOverlayVisible(false);
        }

        /// <summary>
        /// Shows one button per affix plus a trailing "New!" slot for adding, capped at the
        /// maximum. Example: 2 affixes with max 4 give 3 buttons, the third labeled New!; 4 affixes
        /// with max 4 give 4 buttons and no add slot. Buttons are pooled and extras hidden.
        /// </summary>
        void UpdateAffixesButton()
        {
            var maxAffixCount = GetMaxAffixCount();
            var affixes = CurrentStatus.RuntimeRandomAffixes;
            var buttonCount = Math.Min(affixes.Count + 1, maxAffixCount);
            for (var i = 0; i < buttonCount; i++)
            {
                WeaponAffixesButton button;
                if (i < affixButtonsList.Count)
                {
                    button = affixButtonsList[i];
                }
                else
                {
                    var newButton = Instantiate(affixButtonPrefab, affixButtonsParent);
                    button = newButton.GetComponent<WeaponAffixesButton>();
                    affixButtonsList.Add(button);
                }

                var hasAffix = i < affixes.Count;
                var affixData = hasAffix ? affixes[i].Data : null;
                var label = hasAffix
                    ? LocalizationUtilities.GetAffixesText(affixData)
                    : "New!".StringColor(textConfig.CurrentColor);
                var highlight = WeaponAffixesButton.ShouldHighlightAffix(affixData, highGradeRarity);
                // The add slot has no data, so it gets the enum's default rarity.
                var rarity = hasAffix ? affixData.Rarity : default(ItemRarity);
                button.Initialize(i, label, rarity, targetCore, HandleAffixesReRoll, highlight);
                button.gameObject.SetActive(true);
            }

            for (var i = buttonCount; i < affixButtonsList.Count; i++)
            {
                affixButtonsList[i].gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// The cap depends on rarity and enhancement level, so enhancing can open an extra affix
        /// slot.
        /// </summary>
        int GetMaxAffixCount()
        {
            return weaponConfig.GetMaxAffixCount(CurrentStatus.WeaponData.Rarity, CurrentStatus.EnhancementLevel);
        }

        [SerializeField]private Image weaponIcon;
        [SerializeField]private Image weaponRarity;
        [SerializeField]private Image selectImage;
        [SerializeField]private Image border;
        [SerializeField]private TMP_Text title;
        [SerializeField]private TMP_Text weaponStats;
        [SerializeField]private Button selectButton;

        [SerializeField]GameObject upgradeCanvas;
        [SerializeField]GameObject transformCanvas;
        [SerializeField]GameObject enhancementCanvas;
        [SerializeField]GameObject forgeCanvas;
        [SerializeField]GameObject modLayout;
        [SerializeField]GameObject newIcon;
        /// <summary>
        /// Optional; when left empty, EnsureRerollOverlay builds one under the select button and
        /// stores it here.
        /// </summary>
        [SerializeField]GameObject rerollOverlay;
        [SerializeField]TMP_Text rerollOverlayIcon;
        [SerializeField]TMP_Text rerollOverlayPrice;
        /// <summary>
        /// Found under the select button by Init; once it is non-null, Init returns at once.
        /// </summary>
        POBButtonSelector buttonSelector;
        [Header("Affix Settings")]
        [SerializeField] private GameObject affixButtonPrefab;
        [SerializeField] private RectTransform affixButtonsParent;
        [Header("Forge Button Settings")]
        [SerializeField] private GameObject forgeButtonPrefab;
        [SerializeField] private RectTransform forgeButtonsParent;
        [SerializeField] private Sprite[] forgeSlotIcons;
        
        
        /// <summary>
        /// Found by Init inside the serialized canvases rather than assigned in the inspector.
        /// </summary>
        private Button upgradeButton;
        private Button transformButton;
        private Button enhancementButton;
        private Button forgeButton;
        private TMP_Text upgradeText;
        private TMP_Text transformText;
        private TMP_Text enhancementText;
        private TMP_Text forgeText;
        private WeaponStatus boundStatusSource;
        private readonly System.Collections.Generic.List<WeaponAffixesButton> affixButtonsList = new();
        private readonly System.Collections.Generic.List<WeaponForgeButton> forgeButtonsList = new();

        private CoreSystem.Core targetCore;
        private string currentTitleLabel;
        private WeaponSelectorInfoMode infoMode;
        private Action<WeaponSelectorInfoUI> onRerollSelected;
        private Image rerollOverlayImage;
        private bool isRerollPointerDown;
        /// <summary>
        /// Starts true; SetRerollReady and SetRerollInfo change it.
        /// </summary>
        private bool isRerollReady = true;
        private bool isRerollRequestPending;
        private float rerollHoldProgress;
        private Tween rerollHoldScaleTween;
        private Sequence rerollChargeFlashSequence;
        private Sequence rerollRefreshFeedbackSequence;
        private Sequence rerollQualityFeedbackSequence;
        /// <summary>
        /// Button scale captured at the first press of a hold; meaningful only while
        /// hasRerollHoldBaseScale is set.
        /// </summary>
        private Vector3 rerollHoldBaseScale = Vector3.one;
        private bool hasRerollHoldBaseScale;

        private bool isMod;
        /// <summary>
        /// Guards upgrade and transform together, while isAffixRerollLoading guards affix rerolls
        /// separately, so one of each may run at once.
        /// </summary>
        private bool isRelationshipChangeLoading;
        private bool isAffixRerollLoading;
        /// <summary>
        /// Prompt text shown in the overlay's icon label.
        /// </summary>
        private const string RerollOverlayPrompt = "长按重抽";
        private const float RerollOverlayInset = 8f;
        private const float RerollChargeEdgeThickness = 4f;
        private const float RerollChargeAlpha = 0.86f;
        private const float RerollChargeFlashAlpha = 1f;
        private const float RerollHoldPressedScale = 0.98f;
        private const float RerollRefreshFeedbackDuration = 0.1f;
        private static readonly string[] RerollChargeEdgeNames =
        {
            "RerollChargeEdgeTop",
            "RerollChargeEdgeRight",
            "RerollChargeEdgeBottom",
            "RerollChargeEdgeLeft"
        };

        private static readonly Color RerollOverlayTint = new Color(0f, 0f, 0f, 0.18f);
        /// <summary>
        /// Indexed like RerollChargeEdgeNames and filled by EnsureRerollChargeEdges.
        /// </summary>
        private readonly Image[] rerollChargeEdges = new Image[4];
        private readonly RectTransform[] rerollChargeEdgeRects = new RectTransform[4];

    

        
        /// <summary>
        /// Looks up the child buttons and labels and sets up the reroll overlay and hold events.
        /// Each Set*Info runs it before activating the object, so OnEnable finds these references
        /// set.
        /// </summary>
        void Init()
        {
            if (buttonSelector)
            {
                return;
            }
            buttonSelector = selectButton.GetComponentInChildren<POBButtonSelector>();
            upgradeButton = upgradeCanvas.GetComponentInChildren<Button>();
            transformButton = transformCanvas.GetComponentInChildren<Button>();
            enhancementButton = enhancementCanvas.GetComponentInChildren<Button>();
            upgradeText = upgradeButton.GetComponentInChildren<TMP_Text>();
            transformText = transformButton.GetComponentInChildren<TMP_Text>();
            enhancementText = enhancementButton.GetComponentInChildren<TMP_Text>();
            EnsureRerollOverlay();
            EnsureRerollHoldEvents();
            if (forgeCanvas)
            {
                forgeButton = forgeCanvas.GetComponentInChildren<Button>();
                forgeText = forgeButton.GetComponentInChildren<TMP_Text>();
            }
        }

        /// <summary>
        /// Subscribes while enabled; OnDisable removes the same handlers so re-enabling does not
        /// stack them.
        /// </summary>
        private void OnEnable()
        {
            buttonSelector.OnSelected += OnSelect;
            buttonSelector.OnDeselected += OnDeselect;
            
            selectButton.onClick.AddListener(HandleButtonClick);
            upgradeButton.onClick.AddListener(HandleUpgrade);
            transformButton.onClick.AddListener(HandleTransform);
            enhancementButton.onClick.AddListener(HandleEnhancement);
            if (forgeButton)
            {
                forgeButton.onClick.AddListener(HandleForge);
            }
            
        }

        private void OnDisable()
        {
            buttonSelector.OnSelected -= OnSelect;
            buttonSelector.OnDeselected -= OnDeselect;
            
            selectButton.onClick.RemoveListener(HandleButtonClick);
            upgradeButton.onClick.RemoveListener(HandleUpgrade);
            transformButton.onClick.RemoveListener(HandleTransform);
            enhancementButton.onClick.RemoveListener(HandleEnhancement);
            if (forgeButton)
            {
                forgeButton.onClick.RemoveListener(HandleForge);
            }
            // Disabling resets the hold, snaps the button to its base scale and kills every
            // feedback sequence, whose OnKill callbacks restore edge colors, the icon and the
            // button transform.
            CancelRerollHold();
            AnimateRerollHoldScale(false, true);
            SetRerollOverlayVisible(false);
            rerollChargeFlashSequence?.Kill();
            rerollRefreshFeedbackSequence?.Kill();
            rerollQualityFeedbackSequence?.Kill();
        }

        /// <summary>
        /// Drives the hold charge each frame.
        /// </summary>
        private void Update()
        {
            UpdateRerollHoldProgress();
        }

        /// <summary>
        /// Clicks pick a weapon only in pickup mode; reroll cards use the hold instead, and mod
        /// cards have the button disabled.
        /// </summary>
        void HandleButtonClick()
        {
            if (infoMode != WeaponSelectorInfoMode.PickupChoice)
            {
                return;
            }

            OnWeaponChoice?.Invoke(this);
        }

        /// <summary>
        /// Set by the three Set*Info methods; it decides which click, hold and overlay behavior
        /// applies.
        /// </summary>
        private enum WeaponSelectorInfoMode
        {
            PickupChoice,
            Mod,
            RerollChoice
        }

    }
}
