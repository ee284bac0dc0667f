/*
 * Shows one NPC in the collection grid. Once the NPC's progress is unlocked it shows the tinted
 * icon and localized name; before that it shows a black silhouette and "?". A click forwards the
 * NPC to the panel's ShowSplashOptions, and selection shows a refreshable description. The icon
 * loads asynchronously, and loadVersion discards loads that have been superseded.
 */
using Cysharp.Threading.Tasks;
using DALROVO.POBUtilities;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DALROVO
{
    [UnityEngine.Scripting.APIUpdating.MovedFromAttribute(true, null, "DALROVO.Runtime")]
    public class NpcCollectionElement : MonoBehaviour, ISelectHandler, IDeselectHandler
    {
        [SerializeField]
        private Image image;

        [SerializeField]
        private TextMeshProUGUI id;

        private Button button;
        private NpcCollectionPanel npcPanel;
        private NpcInfo currentInfo;
        /// <summary>
        /// Raised by each load and on disable. A load whose captured version no longer matches
        /// drops its result.
        /// </summary>
        private int loadVersion;
        private static TextConfig textConfig => POBAssets.TextConfig;

        private void Awake()
        {
            button = GetComponentInChildren<Button>();
        }

        private void OnEnable()
        {
            button.onClick.AddListener(HandleClick);
        }

        /// <summary>
        /// Removes the listener that OnEnable added and invalidates any pending icon load.
        /// </summary>
        private void OnDisable()
        {
            button.onClick.RemoveListener(HandleClick);
            loadVersion++;
        }

        public void OnSelect(BaseEventData eventData)
        {
            DescriptionText.NotifyTouchPointer(transform as RectTransform, eventData);
            DescriptionText.ShowRefreshable(
                transform as RectTransform,
                BuildDescriptionText,
                600f,
                24f);
        }

        public void OnDeselect(BaseEventData eventData)
        {
            DescriptionText.HideSelection();
        }

        public void HandleClick()
        {
            if (!npcPanel || currentInfo == null)            
                return;
            
            npcPanel.ShowSplashOptions(currentInfo);
        }

        public void UpdateElement(NpcCollectionPanel panel, NpcInfo info)
        {
            UpdateElementAsync(panel, info).Forget();
        }

        /// <summary>
        /// The image is cleared before the await so a previous NPC's icon is never shown. After the
        /// await, the result is dropped if the version changed, the info changed or the component
        /// was destroyed. For example, two quick calls capture versions 1 and 2, and only the
        /// second one applies its icon.
        /// </summary>
        private async UniTaskVoid UpdateElementAsync(NpcCollectionPanel panel, NpcInfo info)
        {
            npcPanel = panel;
            currentInfo = info;
            var version = ++loadVersion;
            var unlock = GameProgressManager.CheckProgress(info.ProgressInfo);
            image.enabled = false;
            image.sprite = null;
            var npcIcon = await info.LoadIconSpriteAsync();

            if (version != loadVersion || currentInfo != info || !this)
                return;

            image.enabled = npcIcon != null;
            image.sprite = npcIcon;
            image.color = unlock ? textConfig.IconUnlockColor : Color.black;
            var name = info.GetName();
            id.text = unlock ? LocalizationUtilities.GetText(textConfig.NPCName, name) : "?";
        }

        /// <summary>
        /// Locked NPCs get "???" instead of their description.
        /// </summary>
        private string BuildDescriptionText()
        {
            if (currentInfo == null)
                return string.Empty;

            var unlock = GameProgressManager.CheckProgress(currentInfo.ProgressInfo);
            var name = currentInfo.GetName();
            if (!unlock)
                return "???";

            return LocalizationUtilities.GetText(textConfig.NPCDes, name);
        }
    }
}
