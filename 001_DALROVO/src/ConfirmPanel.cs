/*
 * Opens a shared confirmation dialog through two events. The simple one takes a localization key
 * and a confirm callback. The blocking one carries message and button keys, fallback texts, and
 * separate confirm and cancel callbacks. Each trigger first asks PanelManager to make sure
 * ConfirmPanel is registered, and raises the event only after that. ConfirmPanel handles both
 * events by filling in its texts and button listeners and then opening itself. For blocking
 * requests it keeps the pending context, so the cancel callback runs if the panel exits, is
 * destroyed or is replaced before the player presses a button.
 */
using Cysharp.Threading.Tasks;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using DALROVO.POBUtilities;

namespace DALROVO
{
    public class OpenConfirmPanel : BaseEvent<OpenConfirmPanel, (string tableKey, UnityAction confirmAction)>
    {
        public static void Trigger((string tableKey, UnityAction confirmAction) context)
        {
            // Forget runs the async path fire-and-forget, so the caller gets no result; failures
            // inside are only logged.
            TriggerWhenReadyAsync(context).Forget();
        }

        private static async UniTaskVoid TriggerWhenReadyAsync((string tableKey, UnityAction confirmAction) context)
        {
            try
            {
                // If there is no PanelManager instance, registration is skipped and the event is
                // still raised.
                if (PanelManager.Instance)
                {
                    var registered = await PanelManager.Instance.EnsureRegisteredPanelAsync(POBPanelKey.ConfirmPanel);
                    if (!registered)
                    {
                        Debug.LogError("[OpenConfirmPanel] ConfirmPanel could not be registered.");
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[OpenConfirmPanel] Failed to prepare ConfirmPanel: {ex.Message}");
                return;
            }

            // The base class is named here because this class's own static Trigger hides the base
            // one; an unqualified call would recurse back into this class.
            BaseEvent<OpenConfirmPanel, (string tableKey, UnityAction confirmAction)>.Trigger(context);
        }
    }

    public readonly struct BlockingConfirmPanelContext
    {
        public BlockingConfirmPanelContext(
            string messageKey,
            UnityAction confirmAction,
            UnityAction cancelAction,
            string confirmKey = "Yes",
            string cancelKey = "No",
            string messageFallback = null,
            string confirmFallback = null,
            string cancelFallback = null)
        {
            MessageKey = messageKey;
            ConfirmAction = confirmAction;
            CancelAction = cancelAction;
            // Null or empty button keys fall back to "Yes" and "No". The message key is stored
            // exactly as given.
            ConfirmKey = string.IsNullOrEmpty(confirmKey) ? "Yes" : confirmKey;
            CancelKey = string.IsNullOrEmpty(cancelKey) ? "No" : cancelKey;
            MessageFallback = messageFallback;
            ConfirmFallback = confirmFallback;
            CancelFallback = cancelFallback;
        }

        public string MessageKey { get; }
        public UnityAction ConfirmAction { get; }
        public UnityAction CancelAction { get; }
        public string ConfirmKey { get; }
        public string CancelKey { get; }
        public string MessageFallback { get; }
        public string ConfirmFallback { get; }
        public string CancelFallback { get; }
    }

    public class OpenBlockingConfirmPanel : BaseEvent<OpenBlockingConfirmPanel, BlockingConfirmPanelContext>
    {
        public static void Trigger(BlockingConfirmPanelContext context)
        {
            // Unlike OpenConfirmPanel, this hands the task to POBUniTaskRunner, labelled with the
            // class name, instead of forgetting it.
            POBUniTaskRunner.Run(() => TriggerWhenReadyAsync(context), nameof(OpenBlockingConfirmPanel));
        }

        private static async UniTask TriggerWhenReadyAsync(BlockingConfirmPanelContext context)
        {
            await TryTriggerAsync(context);
        }

        /// <summary>
        /// Returns false if registration fails or throws, so awaiting callers know the dialog was
        /// not raised. True means only that the event fired, not that the player answered.
        /// </summary>
        public static async UniTask<bool> TryTriggerAsync(BlockingConfirmPanelContext context)
        {
            try
            {
                if (PanelManager.Instance)
                {
                    var registered = await PanelManager.Instance.EnsureRegisteredPanelAsync(POBPanelKey.ConfirmPanel);
                    if (!registered)
                    {
                        Debug.LogError("[OpenBlockingConfirmPanel] ConfirmPanel could not be registered.");
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[OpenBlockingConfirmPanel] Failed to prepare ConfirmPanel: {ex.Message}");
                return false;
            }

            BaseEvent<OpenBlockingConfirmPanel, BlockingConfirmPanelContext>.Trigger(context);
            return true;
        }
    }

    public class ConfirmPanel : BasePanel
    {
        [field: SerializeField] public Button YesButton { get; private set; }
        [SerializeField] Button noButton;
        [SerializeField] TMP_Text content;
        TMP_Text yes;
        TMP_Text no;
        /// <summary>
        /// This flag, not the struct, decides whether a cancel is still owed. The struct keeps the
        /// last context even after it has been completed.
        /// </summary>
        bool hasPendingBlockingContext;
        BlockingConfirmPanelContext pendingBlockingContext;

        protected override UniTask OnInitAsync()
        {
            // The label texts are looked up once among the button children and reused by both
            // setup paths.
            yes = YesButton.GetComponentInChildren<TMP_Text>();
            no = noButton.GetComponentInChildren<TMP_Text>();
            OpenConfirmPanel.Register(SetupAndShow);
            OpenBlockingConfirmPanel.Register(SetupAndShowBlocking);

            return base.OnInitAsync();
        }

        protected override void OnDestroy()
        {
            // Runs any pending cancel before teardown, so a blocking request still gets its cancel
            // callback if the panel is destroyed while open.
            CancelPendingBlockingContext();
            base.OnDestroy();
            OpenConfirmPanel.Unregister(SetupAndShow);
            OpenBlockingConfirmPanel.Unregister(SetupAndShowBlocking);
        }

        public override void OnExit()
        {
            // Leaving the panel without pressing a button counts as cancelling a pending blocking
            // request.
            CancelPendingBlockingContext();
            base.OnExit();
        }

        void SetupAndShow((string tableKey, UnityAction confirmAction) context)
        {
            // A simple request that replaces an open blocking one cancels the blocking one first.
            CancelPendingBlockingContext();
            CanPlayerClose = true;
            content.text = LocalizeUIContent(context.tableKey);
            yes.text = LocalizeUIContent("Yes");
            no.text = LocalizeUIContent("No");
            // Listeners are cleared each time because the panel is reused; otherwise earlier
            // confirm actions would fire again.
            YesButton.onClick.RemoveAllListeners();
            // The ClosePanel listener is added before the confirm action, so the panel closes
            // before the callback runs.
            YesButton.onClick.AddListener(PanelManager.Instance.ClosePanel);
            YesButton.onClick.AddListener(context.confirmAction);
            noButton.onClick.RemoveAllListeners();
            noButton.onClick.AddListener(PanelManager.Instance.ClosePanel);
            PanelManager.Instance.OpenRegisteredPanel(POBPanelKey.ConfirmPanel);
        }

        void SetupAndShowBlocking(BlockingConfirmPanelContext context)
        {
            CancelPendingBlockingContext();
            hasPendingBlockingContext = true;
            pendingBlockingContext = context;
            // The player cannot dismiss a blocking dialog; it ends only through one of the two
            // buttons or a cancel.
            CanPlayerClose = false;
            content.text = LocalizeUIContentOrFallback(context.MessageKey, context.MessageFallback);
            yes.text = LocalizeUIContentOrFallback(context.ConfirmKey, context.ConfirmFallback);
            no.text = LocalizeUIContentOrFallback(context.CancelKey, context.CancelFallback);
            YesButton.onClick.RemoveAllListeners();
            YesButton.onClick.AddListener(() => CompleteBlockingContext(context.ConfirmAction));
            noButton.onClick.RemoveAllListeners();
            noButton.onClick.AddListener(() => CompleteBlockingContext(context.CancelAction));
            PanelManager.Instance.OpenRegisteredPanel(POBPanelKey.ConfirmPanel);
        }

        void CompleteBlockingContext(UnityAction action)
        {
            // Clearing the flag before ClosePanel stops OnExit, if ClosePanel reaches it, from
            // also running the cancel callback on top of the chosen action.
            hasPendingBlockingContext = false;
            PanelManager.Instance.ClosePanel();
            // The callback runs after the panel has closed; a null action is skipped.
            action?.Invoke();
        }

        void CancelPendingBlockingContext()
        {
            if (!hasPendingBlockingContext)
            {
                return;
            }

            // The flag is cleared before the cancel callback runs, so a callback that closes or
            // reopens the panel cannot trigger this cancel a second time.
            hasPendingBlockingContext = false;
            pendingBlockingContext.CancelAction?.Invoke();
        }

        static string LocalizeUIContentOrFallback(string key, string fallback)
        {
            var localized = LocalizeUIContent(key);
            // A result that is empty or equal to the key is treated as a missing translation. For
            // example, if key "Retry" comes back as "Retry" and the fallback is "Try again", the
            // fallback is shown; with no fallback, "Retry" stays.
            if (!string.IsNullOrEmpty(localized) && localized != key)
            {
                return localized;
            }

            return string.IsNullOrEmpty(fallback) ? localized : fallback;
        }
    }
}
