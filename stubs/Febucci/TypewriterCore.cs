// Stand-in for Febucci's Text Animator (Febucci.UI.Core): the typewriter. ShowText reveals the text
// one character at a time on the unscaled clock (so it types while the game is paused), raising its
// events; the letters are not drawn here.
using UnityEngine;
using UnityEngine.Events;

namespace Febucci.UI.Core
{
    public class TypewriterCore : MonoBehaviour
    {
        /// <summary>Seconds between two characters.</summary>
        public float waitForNormalChars = 0.03f;

        public UnityEvent onTypewriterStart = new UnityEvent();
        public UnityEvent onTextShowed = new UnityEvent();
        public UnityEvent<char> onCharacterVisible = new UnityEvent<char>();

        private string text = string.Empty;
        private float timer;

        public bool isShowingText { get; private set; }
        public int VisibleCharacters { get; private set; }

        public void ShowText(string newText)
        {
            text = newText ?? string.Empty;
            VisibleCharacters = 0;
            timer = 0f;
            isShowingText = true;
            onTypewriterStart.Invoke();
            if (text.Length == 0)
                Finish();
        }

        /// <summary>Shows the rest of the text at once.</summary>
        public void SkipTypewriter()
        {
            if (!isShowingText) return;
            VisibleCharacters = text.Length;
            Finish();
        }

        protected virtual void Update()
        {
            if (!isShowingText) return;
            timer += Time.unscaledDeltaTime;
            while (isShowingText && timer >= waitForNormalChars)
            {
                timer -= waitForNormalChars;
                onCharacterVisible.Invoke(text[VisibleCharacters++]);
                if (VisibleCharacters >= text.Length)
                    Finish();
            }
        }

        private void Finish()
        {
            isShowingText = false;
            onTextShowed.Invoke();
        }
    }
}
