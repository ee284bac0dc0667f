// Stand-in for the Pixel Crushers Dialogue System (PixelCrushers.DialogueSystem): the running
// conversation — it walks the entries as the UI continues them and raises the conversation events.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace PixelCrushers.DialogueSystem
{
    public class CharacterInfo
    {
        public int id;
        public string nameInDatabase;
        public Transform transform;
        public bool isPlayer;
    }

    public class FormattedText
    {
        public string text;
        public FormattedText(string text) => this.text = text ?? "";
    }

    /// <summary>One line: who says it to whom, and its text.</summary>
    public class Subtitle
    {
        public CharacterInfo speakerInfo;
        public CharacterInfo listenerInfo;
        public FormattedText formattedText;
        public string sequence;
        public DialogueEntry dialogueEntry;
    }

    /// <summary>A choice of the response menu.</summary>
    public class Response
    {
        public FormattedText formattedText;
        public DialogueEntry destinationEntry;
    }

    public class ConversationController
    {
        public Conversation conversation { get; }
        public Transform actor { get; }
        public Transform conversant { get; }
        public IDialogueUI dialogueUI { get; }
        public bool isActive { get; private set; }
        public DialogueEntry currentEntry { get; private set; }
        public Subtitle currentSubtitle { get; private set; }
        /// <summary>The menu being shown, or null.</summary>
        public Response[] currentResponses { get; private set; }

        private static DialogueDatabase Database => DialogueManager.masterDatabase;

        public ConversationController(Conversation conversation, Transform actor, Transform conversant, IDialogueUI dialogueUI)
        {
            this.conversation = conversation;
            this.actor = actor;
            this.conversant = conversant;
            this.dialogueUI = dialogueUI;
        }

        /// <summary>Opens the conversation at the entry (-1: after its START entry); false if no entry is valid.</summary>
        internal bool Start(int initialDialogueEntryID)
        {
            var entry = initialDialogueEntryID >= 0 ? conversation.GetDialogueEntry(initialDialogueEntryID) : conversation.GetFirstDialogueEntry();
            if (entry == null || !Lua.IsTrue(entry.conditionsString)) return false;
            if (IsPassThrough(entry))
            {
                Lua.Run(entry.userScript);
                if (!ValidNext(entry).Any()) return false;
            }
            isActive = true;
            Send("OnConversationStart", actor);
            dialogueUI?.Open();
            if (IsPassThrough(entry)) Advance(entry); else GoTo(entry);
            return true;
        }

        /// <summary>The UI's continue: the next line, the response menu, or the end.</summary>
        public void Continue()
        {
            if (isActive && currentResponses == null) Advance(currentEntry);
        }

        public void SelectResponse(Response response)
        {
            if (!isActive || response?.destinationEntry == null) return;
            currentResponses = null;
            dialogueUI?.HideResponses();
            GoTo(response.destinationEntry);
        }

        /// <summary>Ends the conversation: the UI closes and OnConversationEnd goes to the participants.</summary>
        public void End()
        {
            if (!isActive) return;
            isActive = false;
            DialogueManager.OnEnded(this);
            dialogueUI?.Close();
            Send("OnConversationEnd", actor);
        }

        private bool IsPassThrough(DialogueEntry entry) => entry.id == 0 && string.IsNullOrEmpty(entry.DialogueText);

        private bool IsPlayer(DialogueEntry entry) => Database.GetActor(entry.ActorID)?.IsPlayer ?? false;

        private IEnumerable<DialogueEntry> ValidNext(DialogueEntry entry) =>
            entry.outgoingLinks.Select(Database.GetDialogueEntry).Where(e => e != null && Lua.IsTrue(e.conditionsString));

        private void Advance(DialogueEntry from)
        {
            var next = ValidNext(from).ToList();
            var player = next.Where(IsPlayer).ToList();
            var npc = next.Where(e => !IsPlayer(e)).ToList();
            // With exactly one valid player entry and no NPC entry, this stub goes straight to
            // that entry without a menu. The Dialogue System's default "Always Force Response
            // Menu" setting shows the response menu even for a single response.
            if (player.Count > 1)
            {
                currentResponses = player.Select(e => new Response { formattedText = new FormattedText(e.currentDialogueText), destinationEntry = e }).ToArray();
                dialogueUI?.ShowResponses(currentSubtitle, currentResponses, 0f);
            }
            else if (npc.Count > 0) GoTo(npc[0]);
            else if (player.Count == 1) GoTo(player[0]);
            else End();
        }

        private void GoTo(DialogueEntry entry)
        {
            currentEntry = entry;
            Lua.Run(entry.userScript);
            if (!isActive) return;
            if (IsPassThrough(entry)) { Advance(entry); return; }
            currentSubtitle = CreateSubtitle(Database.GetConversation(entry.conversationID) ?? conversation, entry, actor, conversant);
            Send("OnConversationLine", currentSubtitle);
            if (isActive) dialogueUI?.ShowSubtitle(currentSubtitle);
        }

        /// <summary>A line of the entry; the conversation's actor speaks through actor, its conversant through conversant.</summary>
        internal static Subtitle CreateSubtitle(Conversation conversation, DialogueEntry entry, Transform actor, Transform conversant)
        {
            CharacterInfo Info(int id) => new CharacterInfo
            {
                id = id,
                nameInDatabase = Database.GetActor(id)?.Name ?? "",
                isPlayer = Database.GetActor(id)?.IsPlayer ?? false,
                transform = id == conversation.ActorID ? actor : id == conversation.ConversantID ? conversant : null
            };
            return new Subtitle
            {
                speakerInfo = Info(entry.ActorID),
                listenerInfo = Info(entry.ConversantID),
                formattedText = new FormattedText(entry.currentDialogueText),
                sequence = entry.Sequence,
                dialogueEntry = entry
            };
        }

        /// <summary>Calls the named method (no parameter, or one that takes the argument) on the participants' and the Dialogue Manager's components.</summary>
        private void Send(string message, object argument)
        {
            var targets = new List<GameObject>();
            foreach (var c in new Component[] { actor, conversant, DialogueManager.instance })
                if (c && !targets.Contains(c.gameObject)) targets.Add(c.gameObject);
            foreach (var component in targets.SelectMany(go => go.GetComponents<MonoBehaviour>()))
                for (var type = component.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
                {
                    var method = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == message && (m.GetParameters().Length == 0 ||
                            m.GetParameters().Length == 1 && (argument == null || m.GetParameters()[0].ParameterType.IsInstanceOfType(argument))));
                    if (method == null) continue;
                    try { method.Invoke(component, method.GetParameters().Length == 0 ? null : new[] { argument }); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                    break;
                }
        }
    }
}
