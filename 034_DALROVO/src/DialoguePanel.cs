/*
 * Runs a conversation panel whose lines are revealed by a typewriter. Continue input from
 * POBInputManager either finishes the line being typed or advances the dialogue UI. A random
 * typing sound plays after every CharactersPerSound visible characters. Portraits are tinted
 * lighter or darker with unscaled-time tweens, so they still animate while the game is paused. The
 * input and typewriter subscriptions last only while the panel is enabled.
 */
using System.Collections;
using DG.Tweening;
using Febucci.UI.Core;
using PixelCrushers.DialogueSystem;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Scripting.APIUpdating;
using UnityEngine.UI;

namespace DALROVO
{
    [MovedFrom(true, null, "POB.Runtime")]
    public class DialoguePanel : BasePanel
    {
        [SerializeField] StandardDialogueUI dialogueUI;

        [SerializeField] Image playerImage;

        [SerializeField] Image npcImage;

        [SerializeField] TypewriterCore typewriter;

        int characterCount = 0;

        void OnEnable()
        {
            POBInputManager.ContinueConversation += ContinueDialogue;
            typewriter.onCharacterVisible.AddListener(HandleCharacterVisible);
            // Restarts the sound cadence each time the panel is shown.
            characterCount = 0;
        }

        void OnDisable()
        {
            POBInputManager.ContinueConversation -= ContinueDialogue;
            typewriter.onCharacterVisible.RemoveListener(HandleCharacterVisible);
        }

        public override void OnExit()
        {
            base.OnExit();
            DialogueManager.StopConversation();
        }

        void HandleCharacterVisible(char arg0)
        {
            characterCount++;
            // With CharactersPerSound set to 3, sounds play on characters 3, 6, 9 and so on.
            if (characterCount >= panelConfig.CharactersPerSound)
            {
                var data = ConfigInitSingleton<AudioData>.Current;
                var uiSounds = data ? data.TypeWritterAudio : null;
                if (uiSounds != null && uiSounds.Length > 0)
                    BaseEvent<UIAudioEvent, AudioInfo>.Trigger(uiSounds[Random.Range(0, uiSounds.Length)]);
                characterCount = 0;
            }
        }

        public void ContinueDialogue()
        {
            // The first press completes the typed line and a second press advances the dialogue.
            if (typewriter.isShowingText)
                typewriter.SkipTypewriter();
            else dialogueUI.OnContinue();
        }

        public void FocusPlayer(bool isPlayer)
        {
            if (isPlayer)
                playerImage.DOColor(new Color(0.8f, 0.8f, 0.8f, 1), 0.25f).SetUpdate(true);
            else npcImage.DOColor(new Color(0.8f, 0.8f, 0.8f, 1), 0.25f).SetUpdate(true);
        }

        public void UnFocusPlayer(bool isPlayer)
        {
            if (isPlayer)
                playerImage.DOColor(new Color(0.2f, 0.2f, 0.2f, 1), 0.25f).SetUpdate(true);
            else npcImage.DOColor(new Color(0.2f, 0.2f, 0.2f, 1), 0.25f).SetUpdate(true);
        }

        public void OnResponse()
        {
            StartCoroutine(StartResponse());
        }

        IEnumerator StartResponse()
        {
            // Realtime wait so the delay still passes when timeScale is zero.
            yield return new WaitForSecondsRealtime(panelConfig.ResponseDelay);
            EventSystem.current.SetSelectedGameObject(gameObject.GetComponentInChildren<POBButtonSelector>().gameObject);
        }
    }
}
