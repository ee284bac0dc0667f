/*
 * Fills one option entry in a drone mod list. Bind turns a saved part instance and its mod data
 * into a name, a description, a state label and a click callback, then passes them to
 * DroneOptionViewBindingUtility.BindOption. Serialized references left empty in the inspector are
 * looked up by child name, at most once per instance, on Awake or on the first Bind.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace DALROVO
{
    /// <summary>
    /// Runtime representation of one option inside a drone mod slot.
    /// The prefab holds text/icon/button references and binds generic drone state.
    /// </summary>
    public class DroneModOptionInfo : MonoBehaviour
    {
        /// <summary>
        /// Names of direct children searched under this transform when the matching serialized
        /// reference is empty.
        /// </summary>
        private const string NameTextName = "OptionName";
        private const string DescriptionTextName = "OptionDescription";
        private const string StateTextName = "OptionState";
        private const string SelectedMarkerName = "SelectedMarker";
        private const string IconName = "OptionIcon";

        [SerializeField] private Image icon;
        [SerializeField] private TextMeshProUGUI nameText;
        [SerializeField] private TextMeshProUGUI descriptionText;
        [SerializeField] private TextMeshProUGUI stateText;
        [SerializeField] private GameObject selectedMarker;
        [SerializeField] private Button button;
        /// <summary>
        /// Set after the first lookup so later calls skip the Find work; a reference still missing
        /// then stays missing.
        /// </summary>
        private bool _wired;

        private void Awake() { AutoWireReferences(); }

        /// <summary>Binds an instance/data pair to this option.</summary>
        public void Bind(DronePartInstanceSaveData part, DroneModDataSO partData, bool unlocked, bool selected, Action<DronePartInstanceSaveData> onClick)
        {
            // Bind may be called before Awake has run, so the lookup is attempted here too; once
            // _wired is set this returns at once.
            AutoWireReferences();
            // Selected wins over unlocked, so an equipped part that is locked shows "Equipped" and
            // stays clickable, because interactable is unlocked || selected.
            DroneOptionViewBindingUtility.BindOption(
                icon, nameText, descriptionText, stateText, selectedMarker, button,
                partData ? partData.Icon : null,
                partData ? partData.DisplayName : string.Empty,
                BuildDescription(partData),
                selected ? "Equipped" : (unlocked ? "Available" : "Locked"),
                selected,
                unlocked || selected,
                () => onClick?.Invoke(part));
        }

        /// <summary>
        /// Null data and a null description both give an empty string.
        /// </summary>
        private static string BuildDescription(DroneModDataSO partData) => partData == null ? "" : partData.Description ?? "";

        private void AutoWireReferences()
        {
            if (_wired) return;
            DroneOptionViewBindingUtility.AutoWireOption(
                transform, NameTextName, DescriptionTextName, StateTextName,
                SelectedMarkerName, IconName,
                ref button, ref nameText, ref descriptionText, ref stateText,
                ref selectedMarker, ref icon);
            _wired = true;
        }
    }
}
