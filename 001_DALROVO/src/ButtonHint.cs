using DG.Tweening;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace DALROVO
{
    public class ButtonHint : MonoBehaviour
    {
        public InputAction action;
        private Image image;

        private static ButtonUIConfig config => POBAssets.ButtonUIConfig;

        private void Awake()
        {
            image = GetComponent<Image>();
            if (image == null) return;

            // 使用配置初始化颜色
            if (config != null) image.color = config.BGDefaultColor;

            image.raycastTarget = false;
        }

        private void OnEnable()
        {
            if (action == null) return;

            action.performed += HandleTrigger;
            action.Enable();
        }

        private void OnDisable()
        {
            if (action == null) return;
            action.performed -= HandleTrigger;
            action.Disable();
        }

        private void HandleTrigger(InputAction.CallbackContext obj)
        {
            var uiConfig = config;
            if (image == null || uiConfig == null) return;

            image.color = uiConfig.BGSelectColor;

            image.DOColor(uiConfig.BGDefaultColor, 0.15f)
                .SetEase(Ease.Linear)
                .SetUpdate(true);
        }

#if UNITY_EDITOR
        /// <summary>编辑器下绑定键名 → 去掉 "<Keyboard>/" 等设备前缀</summary>
        private void SetName()
        {
            name = InputControlPath.ToHumanReadableString(
                action.bindings[0].effectivePath,
                InputControlPath.HumanReadableStringOptions.OmitDevice);
        }
#endif
        
    }
}
