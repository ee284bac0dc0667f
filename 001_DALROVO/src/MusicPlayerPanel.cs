/*
 * Lists the configured music tracks as buttons and plays the one clicked. The buttons are created
 * once, the first time the panel is entered with a non-empty track list. Each entry keeps its
 * button, label and track, so the labels can be re-localized on every enter. A click moves one
 * shared highlight onto the clicked button and then starts the track.
 */
using System.Collections.Generic;
using DALROVO.POBUtilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DALROVO
{
    public class MusicPlayerPanel : BasePanel
    {
        [SerializeField] private GameObject buttonPrefab;
        [SerializeField] private Transform buttonsContainer;
        [SerializeField] private GameObject selectionObject;

        private static AudioData audioData => ConfigInitSingleton<AudioData>.Current;
        private readonly List<(Button button, TextMeshProUGUI text, MusicInfo info)> _entries = new();

        void Start()
        {
            selectionObject.SetActive(false);
        }

        public override void OnEnter()
        {
            GenerateButtons();
            base.OnEnter();
            RefreshLocalization();
        }


        private void GenerateButtons()
        {
            if (_entries.Count > 0) return;

            foreach (var info in audioData.MusicPlayerList)
            {
                var btnObj = Instantiate(buttonPrefab, buttonsContainer);
                var button = btnObj.GetComponentInChildren<Button>();
                var text = btnObj.GetComponentInChildren<TextMeshProUGUI>();
                _entries.Add((button, text, info));

                // A foreach loop declares a fresh variable on each iteration, so each lambda
                // captures its own button and track.
                button.onClick.AddListener(() =>
                {
                    PlayMusic(button,info);
                });
            }

        }

        private void RefreshLocalization()
        {
            foreach (var (button, text, info) in _entries)
            {
                text.text = textConfig.MusicName.GetText(info.LocalizeKey);
            }
        }

        private void PlayMusic(Button button, MusicInfo info)
        {
            selectionObject.SetActive(true);
            // Reparenting with worldPositionStays set to false and then zeroing localPosition
            // centres the highlight on the clicked button.
            selectionObject.transform.SetParent(button.transform, false);
            selectionObject.transform.localPosition = Vector3.zero;
            
            AudioManager.Instance.PlayMusic(info);
            AudioManager.Instance.PlayNormalLowPass();
        }
    }
}
