/*
 * Opens the platform's floating gamepad keyboard over a TMP input field the first time the field
 * is selected, clicked or submitted in an edit session. When that keyboard is dismissed, it puts
 * the field back into editing. Select, click and submit all go through TryShowKeyboard, which asks
 * the platform service for a keyboard placed at the screen rectangle that BuildRequest computes
 * for the field. Two flags are shared by these callbacks: one limits each edit session to a single
 * attempt, and the other records whether this field opened the keyboard. Deselect, end of edit and
 * disabling all clear both flags, so the next selection starts a new session.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace DALROVO
{
    /// <summary>Controlador de teclado flotante de gamepad no proprio campo de texto.</summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(TMP_InputField))]
    public sealed class FloatingGamepadTextInputController : MonoBehaviour,
        ISelectHandler,
        IDeselectHandler,
        IPointerClickHandler,
        ISubmitHandler
    {
        #region 字段 / Fields

        [SerializeField] private PlatformTextInputMode inputMode = PlatformTextInputMode.SingleLine;
        private TMP_InputField inputField;
        private IPlatformService platformService;
        /// <summary>
        /// True once a show attempt has been made in the current edit session, even if the platform
        /// lacks support or refused, so repeated select, click and submit events do not ask again.
        /// </summary>
        private bool attemptedThisEditSession;
        /// <summary>
        /// True only when this controller's own show request succeeded; the dismissal handler uses
        /// it to ignore dismissals it did not cause.
        /// </summary>
        private bool keyboardVisible;

        #endregion

        #region 属性 / Properties

        public PlatformTextInputMode InputMode => inputMode;

        #endregion

        #region 生命周期 / Lifecycle

        private void Awake()
        {
            inputField = GetComponent<TMP_InputField>();
        }

        private void OnEnable()
        {
            if (inputField == null)
            {
                inputField = GetComponent<TMP_InputField>();
            }

            // Subscribing here and unsubscribing in OnDisable keeps one handler per enable cycle,
            // so re-enabling does not stack duplicate dismissal callbacks.
            platformService = PlatformServiceFactory.Instance;
            platformService.FloatingGamepadTextInputDismissed +=
                HandleKeyboardDismissed;
            inputField.onEndEdit.AddListener(HandleEndEdit);
        }

        private void OnDisable()
        {
            if (platformService != null)
            {
                platformService.FloatingGamepadTextInputDismissed -=
                    HandleKeyboardDismissed;
            }

            if (inputField != null)
            {
                inputField.onEndEdit.RemoveListener(HandleEndEdit);
            }

            // With the service dropped, TryShowKeyboard returns early until the next OnEnable.
            platformService = null;
            ResetEditSession();
        }

        #endregion

        #region Unity事件 / Unity Event Callbacks

        public void OnSelect(BaseEventData eventData)
        {
            TryShowKeyboard();
        }

        public void OnDeselect(BaseEventData eventData)
        {
            ResetEditSession();
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            TryShowKeyboard();
        }

        public void OnSubmit(BaseEventData eventData)
        {
            TryShowKeyboard();
        }

        #endregion

        #region 键盘流程 / Keyboard Flow

        private void TryShowKeyboard()
        {
            // Inactive or non-interactable fields return before the attempt flag is set, so a
            // field that becomes interactable later in the session can still open the keyboard.
            if (attemptedThisEditSession
                || inputField == null
                || !inputField.isActiveAndEnabled
                || !inputField.interactable)
            {
                return;
            }

            // Set before the support check, so an unsupported platform is not queried again on
            // every event of the session.
            attemptedThisEditSession = true;
            if (platformService == null
                || !platformService.SupportsFloatingGamepadTextInput)
            {
                return;
            }

            // Forces pending canvas layout so the corners read in BuildRequest match the field's
            // current position and size.
            Canvas.ForceUpdateCanvases();
            keyboardVisible = platformService.TryShowFloatingGamepadTextInput(
                BuildRequest(inputField.transform as RectTransform, inputMode));
        }

        private void HandleKeyboardDismissed()
        {
            // The event carries no field argument, so every subscribed controller receives it;
            // only the one whose request succeeded reacts.
            if (!keyboardVisible)
            {
                return;
            }

            keyboardVisible = false;
            // Re-activate editing on the field if it is still the selected object.
            if (inputField != null && inputField.isActiveAndEnabled &&
                EventSystem.current?.currentSelectedGameObject == inputField.gameObject)
            {
                inputField.ActivateInputField();
            }
        }

        private void HandleEndEdit(string _)
        {
            ResetEditSession();
        }

        private void ResetEditSession()
        {
            attemptedThisEditSession = false;
            keyboardVisible = false;
        }

        #endregion

        #region 请求构建 / Request Builder

        /// <summary>
        /// Converts the field's world corners to screen pixels and returns a rectangle with a
        /// top-left origin, clamped to the screen. Example: on a 1920x1080 screen, take corners
        /// spanning x 200.4 to 500.2 and y 100 to 140. Then x is 200, y is 1080 - 140 = 940, width
        /// is 501 - 200 = 301 and height is 40.
        /// </summary>
        private static PlatformTextInputRequest BuildRequest(RectTransform fieldRect,
            PlatformTextInputMode mode)
        {
            if (fieldRect == null)
            {
                // One-pixel rectangle at the origin when the field's transform is not a
                // RectTransform.
                return new PlatformTextInputRequest(mode, 0, 0, 1, 1);
            }

            Canvas rootCanvas = fieldRect.GetComponentInParent<Canvas>()?.rootCanvas;
            // Overlay canvases use a null camera, for which Unity takes the world corners as
            // already being screen pixels; other render modes use the root canvas's world camera.
            Camera camera = rootCanvas != null
                && rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? rootCanvas.worldCamera
                : null;
            Vector3[] corners = new Vector3[4];
            fieldRect.GetWorldCorners(corners);

            float minX = float.PositiveInfinity;
            float minY = float.PositiveInfinity;
            float maxX = float.NegativeInfinity;
            float maxY = float.NegativeInfinity;
            // Min and max over all four corners give an axis-aligned box even for a rotated field.
            foreach (Vector3 corner in corners)
            {
                Vector2 screen = RectTransformUtility.WorldToScreenPoint(
                    camera,
                    corner);
                minX = Mathf.Min(minX, screen.x);
                minY = Mathf.Min(minY, screen.y);
                maxX = Mathf.Max(maxX, screen.x);
                maxY = Mathf.Max(maxY, screen.y);
            }

            // At least 1 so the clamp ranges below never invert on a zero-size screen.
            int screenWidth = Mathf.Max(1, Screen.width);
            int screenHeight = Mathf.Max(1, Screen.height);
            int x = Mathf.Clamp(Mathf.FloorToInt(minX), 0, screenWidth - 1);
            // Unity screen y grows upward, so the top edge maxY is flipped into a distance from
            // the top of the screen.
            int y = Mathf.Clamp(
                screenHeight - Mathf.CeilToInt(maxY),
                0,
                screenHeight - 1);
            // Width and height stay at least 1 and no larger than the space from x or y to the
            // screen edge.
            int width = Mathf.Clamp(Mathf.CeilToInt(maxX) - x, 1, screenWidth - x);
            int height = Mathf.Clamp(
                Mathf.CeilToInt(maxY - minY),
                1,
                screenHeight - y);
            return new PlatformTextInputRequest(mode, x, y, width, height);
        }

        #endregion
    }
}
