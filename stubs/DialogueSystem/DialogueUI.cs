// Stand-in for the Pixel Crushers Dialogue System (PixelCrushers.DialogueSystem): the dialogue and bark
// UIs. They keep what they are given to show (the open state, the line, the response menu, the bark)
// and pass the player's continue and choice back to the running conversation; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PixelCrushers.DialogueSystem
{
    public interface IDialogueUI
    {
        void Open();
        void Close();
        void ShowSubtitle(Subtitle subtitle);
        void ShowResponses(Subtitle subtitle, Response[] responses, float timeout);
        void HideResponses();
    }

    /// <summary>A group of UI elements that are shown and hidden together, optionally in a panel.</summary>
    [Serializable]
    public abstract class AbstractUIControls
    {
        public UIPanel panel;
        public bool isVisible { get; private set; }

        public virtual void SetActive(bool value)
        {
            isVisible = value;
            if (!panel) return;
            if (value) panel.Open(); else panel.Close();
        }

        public virtual void HideImmediate() => SetActive(false);
    }

    [Serializable] public class StandardUIAlertControls : AbstractUIControls { }
    [Serializable] public class StandardUIDialogueControls : AbstractUIControls { }
    [Serializable] public class StandardUIQTEControls : AbstractUIControls { }

    public class StandardDialogueUI : MonoBehaviour, IDialogueUI
    {
        public StandardUIAlertControls alertUIElements = new StandardUIAlertControls();
        public StandardUIDialogueControls conversationUIElements = new StandardUIDialogueControls();
        public StandardUIQTEControls QTEIndicatorElements = new StandardUIQTEControls();

        public bool isOpen { get; private set; }
        public Subtitle currentSubtitle { get; private set; }
        public Response[] currentResponses { get; private set; }

        public virtual void Open()
        {
            isOpen = true;
            conversationUIElements.SetActive(true);
        }

        public virtual void Close()
        {
            isOpen = false;
            currentSubtitle = null;
            currentResponses = null;
            conversationUIElements.SetActive(false);
        }

        public virtual void ShowSubtitle(Subtitle subtitle) => currentSubtitle = subtitle;

        public virtual void ShowResponses(Subtitle subtitle, Response[] responses, float timeout) => currentResponses = responses;

        public virtual void HideResponses() => currentResponses = null;

        private ConversationController Conversation =>
            DialogueManager.conversationController is { isActive: true } c && ReferenceEquals(c.dialogueUI, this) ? c : null;

        /// <summary>The continue button: the conversation shown here moves on.</summary>
        public virtual void OnContinue() => Conversation?.Continue();

        /// <summary>A response button: the conversation shown here follows the chosen response.</summary>
        public virtual void OnClick(object data)
        {
            if (data is Response response) Conversation?.SelectResponse(response);
        }
    }

    public enum BarkOrder { Random, Sequential, FirstValid }

    /// <summary>The order in which a bark conversation's lines are spoken, and how far it has got.</summary>
    [Serializable]
    public class BarkHistory
    {
        public BarkOrder order;
        public int index;
        /// <summary>The line indices in speaking order (shuffled for Random).</summary>
        public List<int> entries;

        public BarkHistory(BarkOrder order) => this.order = order;

        public void Reset()
        {
            index = 0;
            if (order == BarkOrder.Random && entries != null)
                entries = entries.OrderBy(_ => UnityEngine.Random.value).ToList();
        }

        public int GetNextIndex(int numEntries)
        {
            if (order == BarkOrder.FirstValid || numEntries <= 1) return 0;
            if (entries == null || entries.Count != numEntries)
            {
                entries = Enumerable.Range(0, numEntries).ToList();
                Reset();
            }
            else if (index >= entries.Count) Reset();
            return entries[index++];
        }
    }

    /// <summary>Shows a speaker's bark: keeps the line until it is hidden.</summary>
    public class StandardBarkUI : MonoBehaviour
    {
        public bool isPlaying { get; private set; }
        public Subtitle currentSubtitle { get; private set; }

        /// <summary>Seconds a bark stays up; kept as set.</summary>
        public float duration = 4f;

        public virtual void Hide()
        {
            isPlaying = false;
            currentSubtitle = null;
        }

        public virtual void Bark(Subtitle subtitle)
        {
            currentSubtitle = subtitle;
            isPlaying = true;
        }
    }
}
