/*
 * Pause menu panel that wires its buttons to panel actions and confirm dialogs. Init pairs each
 * assigned button with a localization key and an action, and caches its label. OnEnter then
 * attaches the actions and OnExit detaches them, so the listeners exist only while the panel is
 * open. Labels are re-read from UIContent on enter and resume. Whether the abandon-raid button
 * shows, and what it does, come from two static delegates that other code assigns.
 */
using System;
using System.Collections.Generic;
using DALROVO.CoreSystem;
using DALROVO.POBUtilities;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace DALROVO
{
    public class PausePanel : BasePanel
    {
        /// <summary>
        /// One string serves as the button's key, its UIContent label key and the confirm dialog
        /// key.
        /// </summary>
        private const string AbandonRaidKey = "Extraction_AbandonRaid";
        /// <summary>
        /// If this is unassigned or returns false, the abandon-raid button is hidden. It is asked
        /// again on every enter and resume.
        /// </summary>
        public static Func<bool> ShouldShowAbandonRaidButton;
        public static UnityAction AbandonRaidAction;

        [SerializeField] private Button resumeButton;
        [SerializeField] private Button restartButton;
        [SerializeField] private Button settingButton;
        [SerializeField] private Button exitGameButton;
        [SerializeField] private Button startPanelButton;
        [SerializeField] private Button bugButton;
        [SerializeField] private Button historyButton;
        [SerializeField] private Button abandonRaidButton;
        [SerializeField] private GameObject abandonRaidButtonRoot;

        private Dictionary<string, Button> buttonDictionary = new();
        private Dictionary<Button, UnityAction> actionDictionary = new();
        private readonly Dictionary<string, TMP_Text> buttonTexts = new();

        private void Init()
        {
            // A non-empty dictionary means Init already ran. If every button is unassigned, the
            // dictionary stays empty and Init repeats on each enter.
            if (buttonDictionary.Count > 0) return;

            (string key, Button button)[] buttonEntries =
            {
                ("Resume", resumeButton),
                ("Restart", restartButton),
                ("Settings", settingButton),
                ("Exit", exitGameButton),
                ("StartPanel", startPanelButton),
                ("Bug", bugButton),
                ("Records", historyButton),
                (AbandonRaidKey, abandonRaidButton),
            };

            (Button button, UnityAction action)[] actionEntries =
            {
                (resumeButton, new UnityAction(MonoSingleton<PanelManager>.Instance.ClosePanel)),
                (restartButton, () => OpenConfirmPanel.Trigger(("RestartGame",OnRestart))),
                (settingButton, () => MonoSingleton<PanelManager>.Instance.OpenRegisteredPanel(POBPanelKey.SettingPanel)),
                (exitGameButton, () => OpenConfirmPanel.Trigger(("ExitGame", HandleQuitGame))),
                (startPanelButton, () => OpenConfirmPanel.Trigger(("OpenStartPanel", HandleStartPanel))),
                (bugButton, () => MonoSingleton<PanelManager>.Instance.OpenRegisteredPanel(POBPanelKey.BugReportPanel)),
                (historyButton, () => MonoSingleton<PanelManager>.Instance.OpenRegisteredPanel(POBPanelKey.MatchHistoryPanel)),
                (abandonRaidButton, () => OpenConfirmPanel.Trigger((AbandonRaidKey, OnAbandonRaid))),
            };

            buttonDictionary = new Dictionary<string, Button>();
            actionDictionary = new Dictionary<Button, UnityAction>();

            foreach (var (key, button) in buttonEntries)
            {
                // An unassigned button is skipped with a warning, so it gets no action, no label
                // and no listener.
                if (button == null)
                {
                    Debug.LogWarning($"[PausePanel] Button '{key}' 未赋值，跳过");
                    continue;
                }

                buttonDictionary[key] = button;
            }

            foreach (var (button, action) in actionEntries)
            {
                if (button == null) continue;
                actionDictionary[button] = action;
            }

            // The string key is also the UIContent lookup key used by UpdateText, so each label's
            // text is tied to the key chosen here.
            foreach (var pair in buttonDictionary)
            {
                var text = pair.Value.GetComponentInChildren<TMP_Text>(true);
                if (text != null)
                {
                    buttonTexts[pair.Key] = text;
                }
            }
        }

        public override void OnEnter()
        {
            Init();
            base.OnEnter();

            // 动态添加监听器
            foreach (var button in buttonDictionary.Values)
            {
                // Both tables are built from the same eight fields, so every button here has an
                // action entry and this lookup does not miss. Adding here and removing in OnExit
                // keeps one listener per button across repeated opens.
                button.onClick.AddListener(actionDictionary[button]);
            }

            UpdateText();
            UpdateAbandonRaidVisibility();

            // 预加载开始音乐
            AudioReference.PreLoadStartMusic();
        }

        public override void OnExit()
        {
            base.OnExit();

            // 移除监听器
            foreach (var button in buttonDictionary.Values)
            {
                button.onClick.RemoveListener(actionDictionary[button]);
            }
        }

        public override void OnResume()
        {
            base.OnResume();
            UpdateText();
            UpdateAbandonRaidVisibility();
        }

        private void UpdateText()
        {
            foreach (var pair in buttonTexts)
            {
                pair.Value.text = textConfig.UIContent.GetText(pair.Key);
            }
        }

        private void UpdateAbandonRaidVisibility()
        {
            if (abandonRaidButtonRoot == null)
            {
                return;
            }

            // A null delegate yields null, and null == true is false, so the button is hidden.
            abandonRaidButtonRoot.SetActive(ShouldShowAbandonRaidButton?.Invoke() == true);
        }

        private void OnAbandonRaid()
        {
            MonoSingleton<PanelManager>.Instance.ClosePanel();
            AbandonRaidAction?.Invoke();
        }

        /// <summary>
        /// 关闭所有 Panel 并打开 StartPanel
        /// </summary>
        private void HandleStartPanel()
        {
            MonoSingleton<PanelManager>.Instance.CloseAllPanel();
            MonoSingleton<PanelManager>.Instance.OpenRegisteredPanel(POBPanelKey.StartPanel);
        }

        /// <summary>
        /// 重开
        /// </summary>
        private void OnRestart()
        {
            MonoSingleton<PanelManager>.Instance.ClosePanel();
            // Kills the player without raising the death event, then records the player's own
            // object name as the killer.
            Player.Instance.Core.GetCoreComponent<Death>().DieWithOutDeathEvent();
            GameProgressManager.SetKiller(Player.Instance.gameObject.name);
        }

        /// <summary>
        /// 退出游戏
        /// </summary>
        private void HandleQuitGame()
        {
            // Sounds are stopped before Application.Quit, which does nothing inside the editor.
            AudioManager.Manager.StopAllSounds();

            Application.Quit();
        }
    }
}
