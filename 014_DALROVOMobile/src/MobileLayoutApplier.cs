/*
 * Applies a saved mobile control layout to the touch buttons and the virtual joystick found among
 * this object's children. On Awake the controls are cached, and buttons are looked up by their ID.
 * On enable the component passes the layout service instance to the resolver and subscribes to
 * layout-load events. It then applies the config already in memory, or loads one if none is held.
 * Each apply sets the global haptics and reduced-juice flags first. It then positions, scales and
 * fades every control that has a matching entry.
 */
using UnityEngine;
using System.Collections.Generic;

namespace DALROVO.Mobile
{
    [DisallowMultipleComponent]
    public class MobileLayoutApplier : MonoBehaviour
    {
        /// <summary>
        /// Children with ID None are never stored, and a later child with a duplicate ID overwrites
        /// the earlier one.
        /// </summary>
        private readonly Dictionary<MobileButtonID, TouchButton> buttons = new();
        private VirtualJoystick joystick;

        private void Awake()
        {
            CacheControls();
        }

        private void OnEnable()
        {
            MobileLayoutServiceResolver.Register(MobileLayoutService.Instance);
            MobileLayoutPersistence.OnLayoutLoaded += ApplyLayout;
            // The config already in memory is preferred, and a load happens only when it is null.
            var config = MobileLayoutPersistence.CurrentConfig ?? MobileLayoutPersistence.LoadLayout();
            ApplyLayout(config);
        }

        private void OnDisable()
        {
            // Unsubscribing here keeps a disabled applier from repositioning controls on later
            // loads.
            MobileLayoutPersistence.OnLayoutLoaded -= ApplyLayout;
        }

        public void ApplyLayout(MobileLayoutConfig config)
        {
            if (config == null) return;

            HapticService.IsEnabled = config.hapticsEnabled;
            VirtualJoystickJuice.ReduceJuiceGlobal = config.reduceJuice;

            // Re-scans the children whenever the cache is empty or no joystick was found.
            if (buttons.Count == 0 || joystick == null)
                CacheControls();

            if (config.buttons != null)
            {
                foreach (var data in config.buttons)
                {
                    if (data == null || data.buttonID == MobileButtonID.None) continue;
                    // The implicit bool check on a Unity object also skips buttons destroyed since
                    // they were cached.
                    if (!buttons.TryGetValue(data.buttonID, out var button) || !button) continue;
                    ApplyRect(button.transform as RectTransform, data.normalizedPosition, data.scale, data.opacity, config.mirrorLayout);
                }
            }

            if (joystick != null && config.joystick != null)
            {
                ApplyRect(joystick.transform as RectTransform, config.joystick.normalizedPosition, config.joystick.scale, config.joystick.opacity, config.mirrorLayout);
            }
        }

        private void CacheControls()
        {
            buttons.Clear();
            foreach (var button in GetComponentsInChildren<TouchButton>(true))
            {
                if (button.ButtonID == MobileButtonID.None) continue;
                buttons[button.ButtonID] = button;
            }
            joystick = GetComponentInChildren<VirtualJoystick>(true);
        }

        private static void ApplyRect(RectTransform rect, Vector2 normalizedPosition, float scale, float opacity, bool mirror)
        {
            if (!rect) return;

            var normalized = normalizedPosition;
            normalized.x = Mathf.Clamp01(normalized.x);
            // Mirroring runs after clamping, so the result stays within 0..1; for example, x 0.2
            // becomes 0.8.
            if (mirror) normalized.x = 1f - normalized.x;
            normalized.y = Mathf.Clamp01(normalized.y);

            // Both anchors go to one point and the offset is zero, so with a centre pivot the
            // control's centre sits at that fraction of the parent.
            rect.anchorMin = normalized;
            rect.anchorMax = normalized;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            // A scale of zero or below still yields a quarter-size control.
            rect.localScale = Vector3.one * Mathf.Max(0.25f, scale);

            // Runs after localScale is set, so the juice component receives the final layout
            // scale.
            if (rect.TryGetComponent(out TouchButtonJuice juice))
                juice.SetBaseScale(rect.localScale);

            var group = rect.GetComponent<CanvasGroup>();
            // A CanvasGroup is added when missing, so the opacity fades the control and all of its
            // children.
            if (!group) group = rect.gameObject.AddComponent<CanvasGroup>();
            group.alpha = Mathf.Clamp01(opacity);
        }
    }
}
