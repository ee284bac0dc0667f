/*
 * Displays one weapon slot in an inventory grid. The slot shows the weapon's pickup sprite and a
 * background coloured by rarity, and when selected it shows a description with the weapon's
 * affixes and forge text. Init is the entry point: it drops any live subscription, then either
 * clears the slot or builds a fresh WeaponStatus from display data. In live mode it then registers
 * for weapon add and remove events keyed by the player's core and this slot's weapon type, so
 * later equips and unequips redraw the icon. The status field is shared between these display
 * paths and OnSelect, and OnDisable both unsubscribes and hides a description aimed at this slot.
 */
using System.Collections.Generic;
using System.Linq;
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO
{
    /// <summary>
    /// Inventory weapon slot: Init(null, false) for preview-only grids, or Init(data, true) / ClearSlot() for live equipment.
    /// </summary>
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class InventoryWeaponUI : SerializedMonoBehaviour, ISelectHandler, IDeselectHandler
    {
        [SerializeField] private WeaponType weaponType;
        [SerializeField] private Image icon;
        [SerializeField] private Image iconBG;

        /// <summary>
        /// Null means the slot is empty. Otherwise it holds a status built locally by
        /// ApplyDisplayData, or the instance passed in by an add event.
        /// </summary>
        private CoreSystem.WeaponStatus status;
        private bool _isLive;
        private bool _eventsSubscribed;
        /// <summary>
        /// Set by Init and ClearSlotInternal so that Awake, if it runs after state was already
        /// applied (as when the object is activated later), does not reset the slot to the empty
        /// look.
        /// </summary>
        private bool _stateApplied;

        public WeaponType SlotType => weaponType;

        private static TextConfig textConfig => POBAssets.TextConfig;

        public bool IsLiveSubscribedForTest => _eventsSubscribed;

        public CoreSystem.WeaponStatus CurrentStatusForTest => status;

        private void Awake()
        {
            if (_stateApplied) return;
            if (icon) icon.color = Color.clear;
            if (iconBG) iconBG.color = Color.gray;
        }

        private void OnDisable()
        {
            UnsubscribeLiveEvents();
            DescriptionText.HideIfTarget((RectTransform)transform);
        }

        /// <summary>Master entry: preview (isLive false) or live status bind.</summary>
        public void Init(WeaponDisplayData? data, bool isLive)
        {
            _stateApplied = true;
            // Unsubscribing first means calling Init again with isLive false on a previously live
            // slot stops it reacting to equipment events.
            UnsubscribeLiveEvents();
            _isLive = isLive;
            if (data == null)
                ClearSlotInternal();
            else
                ApplyDisplayData(data.Value);

            // Subscription follows the initial display, so the first look comes from data and
            // later changes come from events. If no player core exists yet, SubscribeLiveEvents
            // returns without registering, and the slot stays static until Init is called again.
            if (_isLive)
                SubscribeLiveEvents();
        }

        /// <summary>Focus/navigation: show the description when this slot is occupied.</summary>
        public void OnSelect(BaseEventData eventData)
        {
            DescriptionText.NotifyTouchPointer((RectTransform)transform, eventData);

            // The touch pointer is still reported above, but an empty slot shows no description.
            if (status == null || status.WeaponData == null) return;

            string baseText = status.GetWeaponBaseText();
            List<string> forgeSegs = null;
            if (status.AppliedForges is { Count: > 0 })
            {
                forgeSegs = new List<string>();
                foreach (ItemData.WeaponForgeDataSO f in status.AppliedForges)
                {
                    if (!f) continue;
                    string t = f.GetForgeText(false);
                    if (!string.IsNullOrEmpty(t))
                        forgeSegs.Add(t);
                }

                // When every forge is null or yields empty text, the description receives null
                // rather than an empty list.
                if (forgeSegs.Count == 0)
                    forgeSegs = null;
            }

            DescriptionText.ShowWithAffixes(
                (RectTransform)transform,
                baseText,
                status.RuntimeRandomAffixes,
                forgeSegs
            );
        }

        public void OnDeselect(BaseEventData eventData)
        {
            DescriptionText.HideSelection();
        }

        /// <summary>
        /// Shorthand for preview mode, identical to Init(data, false).
        /// </summary>
        public void SetFromDisplayData(WeaponDisplayData data)
        {
            Init(data, false);
        }

        private void ApplyDisplayData(WeaponDisplayData data)
        {
            if (data.Data == null)
            {
                ClearSlotInternal();
                return;
            }

            // A new status is built on each call, so affixes, forges and modifiers from a
            // previously shown weapon are never carried over; null affix and forge entries are
            // skipped.
            status = new CoreSystem.WeaponStatus();
            status.SetData(data.Data);
            status.SetEnhancementLevel(data.EnhancementLevel);

            if (data.Affixes is { Count: > 0 })
            {
                foreach (ItemData.AffixesDataSO affixData in data.Affixes)
                {
                    if (affixData != null)
                        status.RuntimeRandomAffixes.Add(new CoreSystem.AffixInstance(affixData));
                }
            }

            if (data.Forges is { Count: > 0 })
                status.AppliedForges.AddRange(data.Forges.Where(f => f != null));

            if (data.ExtraAbilities is { Count: > 0 })
                status.SetExtraAbilities(data.ExtraAbilities);

            if (data.EnhanceMods is { Count: > 0 })
            {
                foreach (var mod in data.EnhanceMods)
                {
                    // Modifiers are grouped by stat type, and a list is created the first time a
                    // stat appears; two mods on the same stat end up in one list of two.
                    if (!status.EnhanceMods.TryGetValue(mod.StatType, out var list))
                    {
                        list = new List<ModifierSystem.StatModifier>();
                        status.EnhanceMods[mod.StatType] = list;
                    }

                    list.Add(new ModifierSystem.StatModifier(mod.Value, mod.ModType, mod.Order));
                }
            }

            if (icon)
            {
                icon.color = Color.white;
                icon.sprite = data.Data.PickupSprite;
            }

            // The colour is looked up by rarity. With no text config, the background keeps
            // whatever colour it had before.
            if (iconBG && textConfig != null)
                iconBG.color = textConfig.RarityImages[data.Data.Rarity];
        }

        private void ApplyLiveStatus(CoreSystem.WeaponStatus s)
        {
            // Assigned before the null check, but ClearSlotInternal resets it to null when the
            // status or its weapon data is missing.
            status = s;
            if (s == null || s.WeaponData == null)
            {
                ClearSlotInternal();
                return;
            }

            if (icon)
            {
                icon.color = Color.white;
                icon.sprite = s.WeaponData.PickupSprite;
            }

            if (iconBG && textConfig != null)
                iconBG.color = textConfig.RarityImages[s.WeaponData.Rarity];
        }

        private void ClearSlotInternal()
        {
            _stateApplied = true;
            status = null;
            if (icon)
            {
                icon.sprite = null;
                icon.color = Color.clear;
            }

            if (iconBG)
                iconBG.color = Color.gray;
        }

        public void ClearSlot()
        {
            ClearSlotInternal();
        }

        private void SubscribeLiveEvents()
        {
            // Prevents registering the same handlers twice.
            if (_eventsSubscribed) return;
            if (PersistentSingleton<Player>.Instance == null || PersistentSingleton<Player>.Instance.Core == null)
                return;

            SubjectEvent<AfterAddWeaponEvent, (CoreSystem.Core, WeaponType), CoreSystem.WeaponStatus>
                .Register((PersistentSingleton<Player>.Instance.Core, weaponType), OnLiveAdd);
            SubjectEvent<AfterRemoveWeaponEvent, (CoreSystem.Core, WeaponType), CoreSystem.WeaponStatus>
                .Register((PersistentSingleton<Player>.Instance.Core, weaponType), OnLiveRemove);
            _eventsSubscribed = true;
        }

        private void UnsubscribeLiveEvents()
        {
            if (!_eventsSubscribed) return;

            // The flag is cleared even when the player or core is gone, so a later
            // SubscribeLiveEvents can register again.
            if (PersistentSingleton<Player>.Instance != null && PersistentSingleton<Player>.Instance.Core != null)
            {
                SubjectEvent<AfterAddWeaponEvent, (CoreSystem.Core, WeaponType), CoreSystem.WeaponStatus>
                    .Unregister((PersistentSingleton<Player>.Instance.Core, weaponType), OnLiveAdd);
                SubjectEvent<AfterRemoveWeaponEvent, (CoreSystem.Core, WeaponType), CoreSystem.WeaponStatus>
                    .Unregister((PersistentSingleton<Player>.Instance.Core, weaponType), OnLiveRemove);
            }

            _eventsSubscribed = false;
        }

        private void OnLiveAdd(CoreSystem.WeaponStatus s)
        {
            ApplyLiveStatus(s);
        }

        private void OnLiveRemove(CoreSystem.WeaponStatus s)
        {
            // The removed status is ignored; any removal for this core and weapon type empties the
            // slot.
            ClearSlotInternal();
        }
    }
}
