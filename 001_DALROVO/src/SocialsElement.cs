/*
 * Builds one button per social link in the panel config. Each button opens its link when clicked
 * and shows its localized name beside itself while selected. Because the config may be loaded
 * later at startup, Awake starts an async step that awaits the deferred config load when needed
 * before building. That step gives up with a warning if loading throws.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Cysharp.Threading.Tasks;

namespace DALROVO
{
    public class SocialsElement : MonoBehaviour
    {
        [SerializeField] private GameObject buttonPrefab;
        [SerializeField] private Transform buttonsParent;
        [SerializeField] private TextMeshProUGUI linkNameText;    // Reference to the Text component displaying the link name

        private static UIPanelConfig panelConfig => ConfigInitSingleton<UIPanelConfig>.Current;

        private void Awake()
        {
            linkNameText.gameObject.SetActive(false);
            GenerateButtonsWhenReadyAsync().Forget();
        }

        private async UniTaskVoid GenerateButtonsWhenReadyAsync()
        {
            if (!panelConfig)
            {
                try { await POBAssets.LoadDeferredStartupConfigsAsync(); }
                catch (System.Exception exception)
                {
                    Debug.LogWarning($"[SocialsElement] Failed to load social link config: {exception.Message}");
                    return;
                }
            }

            // The component may have been destroyed during the await; Unity's overloaded bool
            // check returns false then.
            if (!this) return;
            GenerateButtons();
        }

        private void GenerateButtons()
        {
            UIPanelConfig config = panelConfig;
            if (!config) return;

            buttonsParent.DestroyChildObjects();
            foreach (var info in config.SocialLinkInfos)
            {
                GameObject buttonObj = Instantiate(buttonPrefab, buttonsParent);
                
                // Each prefab needs a child named Icon with an Image, and the lambdas capture that
                // iteration's info and buttonObj.
                buttonObj.transform.Find("Icon").GetComponent<Image>().sprite = info.Icon;
                buttonObj.GetComponent<Button>().onClick.AddListener(() => OpenLink(info.Link));
                buttonObj.AddEventTrigger(EventTriggerType.Select, () => DisplayLinkName(info.LinkName, buttonObj.transform));
                buttonObj.AddEventTrigger(EventTriggerType.Deselect, HideLinkName);
            }
        }

        private void OpenLink(string url) => Application.OpenURL(url);

        private void DisplayLinkName(string linkName, Transform buttonTransform)
        {
            linkNameText.text = DALROVO.POBUtilities.LocalizationUtilities.GetText(POBAssets.TextConfig.UIContent, linkName);
            // The label follows the selected button's world position, shifted by the config
            // offset, or placed on the button when no config exists.
            linkNameText.transform.position =
                buttonTransform.position + (panelConfig ? panelConfig.SocialNameOffset : Vector3.zero); // Adjust for positioning
            linkNameText.gameObject.SetActive(true);
        }

        private void HideLinkName() => linkNameText.gameObject.SetActive(false);
    }
}
