/*
 * Renders one customization slot as a header plus a rebuilt list of option entries. Each part
 * instance whose data id resolves through POBAssets.DroneConfig gets one entry. Each entry's click
 * is forwarded to onSelect together with the drone and slot captured when Bind ran. Missing
 * references are filled once by child name through DroneOptionViewBindingUtility.AutoWireList.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// Runtime representation of one generic customization category, with data-driven options.
    /// </summary>
    public class DroneModSlotInfo : MonoBehaviour
    {
        private const string SlotNameTextName = "SlotName";
        private const string OptionTemplateName = "OptionTemplate";
        private const string OptionParentName = "OptionParent";

        [SerializeField] private TextMeshProUGUI slotNameText;
        [SerializeField] private DroneModOptionInfo optionPrefab;
        [SerializeField] private Transform optionParent;
        private bool _wired;

        private void Awake() { AutoWireReferences(); }

        /// <summary>Builds the slot header plus one option entry per compatible instance.</summary>
        public void Bind(DroneDataSO drone, DroneModSlotData slot, string selectedPartInstanceId, IReadOnlyList<DronePartInstanceSaveData> parts, Action<DroneDataSO, DroneModSlotData, DronePartInstanceSaveData> onSelect)
        {
            AutoWireReferences();
            // The header is written even when binding stops early on the next line.
            if (slotNameText) slotNameText.text = slot?.DisplayName ?? "";
            // Without a template, parent, drone or slot, the old options are left untouched.
            if (!optionPrefab || !optionParent || drone == null || slot == null) return;

            // Clears previous entries so rebinding does not duplicate them; with null parts the
            // list ends empty.
            optionParent.DestroyChildObjects();
            if (parts == null) return;
            foreach (var part in parts)
            {
                // Null entries and parts the config cannot resolve are skipped, so no option is
                // created for them.
                if (part == null || POBAssets.DroneConfig == null || !POBAssets.DroneConfig.TryGetPart(part.PartDataId, out var partData)) continue;
                var option = Instantiate(optionPrefab, optionParent);
                LocalizedUIFontManager.ApplyTo(option.gameObject);
                // The template may be kept inactive, so each clone is activated explicitly.
                option.gameObject.SetActive(true);
                // An entry counts as selected when its instance id equals selectedPartInstanceId,
                // compared as strings by value.
                option.Bind(part, partData, partData.IsUnlocked, part.PartInstanceId == selectedPartInstanceId, selected => onSelect?.Invoke(drone, slot, selected));
            }
        }

        private void AutoWireReferences()
        {
            if (_wired) return;
            DroneOptionViewBindingUtility.AutoWireList<DroneModOptionInfo>(
                transform,
                SlotNameTextName, OptionTemplateName, OptionParentName,
                ref slotNameText, ref optionPrefab, ref optionParent);
            _wired = true;
        }
    }
}
