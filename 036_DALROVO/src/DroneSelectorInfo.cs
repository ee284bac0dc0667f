/*
 * One entry in a drone selector list, built on ItemSelectorInfo. Bind stores a DroneInstanceView
 * with unlocked and selected flags, then fills the icon, name, description, state text and lock
 * icon. A click raises the static OnSelected event, and gaining UI selection raises OnFocused.
 * Both events fire only when the drone is unlocked and the view is valid. Because the events are
 * static, listeners hear every instance and tell entries apart by the view passed.
 */
using DALROVO.UI;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DALROVO
{
    public class DroneSelectorInfo : ItemSelectorInfo
    {
        [SerializeField] private Image icon;
        [SerializeField] private TextMeshProUGUI nameText;
        [SerializeField] private TextMeshProUGUI stateText;
        [SerializeField] private GameObject selectedMarker;
        [SerializeField] private GameObject lockIcon;

        private DroneInstanceView droneView;
        private bool isUnlocked;

        /// <summary>
        /// Static, so subscribers are not tied to any one entry and must unsubscribe themselves.
        /// </summary>
        public static event Action<DroneInstanceView> OnSelected;
        public static event Action<DroneInstanceView> OnFocused;
        public DroneDataSO Drone => droneView.Drone;
        public DroneInstanceView View => droneView;
        public Button Button => button;

        protected override void HandleClick()
        {
            NotifySelected();
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            // OnSelect comes from the EventSystem, so focus through navigation raises OnFocused as
            // well as pointer selection.
            NotifyFocused();
        }

        public void Bind(DroneInstanceView view, bool unlocked, bool selected)
        {
            droneView = view;
            var drone = view.Drone;
            isUnlocked = unlocked;

            if (icon)
            {
                // Both the drone and its icon must exist; null or destroyed values count as false.
                bool hasIcon = drone && drone.Icon;
                icon.enabled = hasIcon;
                icon.sprite = hasIcon ? drone.Icon : null;
                icon.preserveAspect = true;
                icon.color = Color.white;
            }

            if (nameText)
                nameText.text = view.IsValid ? view.DisplayName : "";

            // Every drone entry uses rarity I.
            ApplyRarityVisuals(ItemRarity.I);
            SetDescription(drone ? drone.Description : "");
            // A locked entry gets a non-interactable button, and isUnlocked also blocks both
            // events.
            SetLocked(!unlocked);
            SetSelected(selected);
        }

        /// <summary>
        /// This changes only the visuals and the button; isUnlocked keeps its value from the last
        /// Bind, so CanNotify ignores it.
        /// </summary>
        public void SetLocked(bool locked)
        {
            if (button)
                button.interactable = !locked;

            if (stateText)
                stateText.text = locked ? "Locked" : "Unlocked";

            if (lockIcon)
                lockIcon.SetActive(locked);
        }

        public void SetSelected(bool selected)
        {
            if (selectedMarker)
                selectedMarker.SetActive(selected);
        }

        private void NotifySelected()
        {
            if (!CanNotify()) return;
            OnSelected?.Invoke(droneView);
        }

        private void NotifyFocused()
        {
            if (!CanNotify()) return;
            OnFocused?.Invoke(droneView);
        }

        /// <summary>
        /// Both conditions are read at the time of the event, not cached.
        /// </summary>
        private bool CanNotify() => isUnlocked && droneView.IsValid;
    }
}
