// Stand-in for the Pixel Crushers Dialogue System (PixelCrushers.DialogueSystem): the dialogue database —
// actors, and conversations made of entries joined by links.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PixelCrushers.DialogueSystem
{
    [Serializable]
    public class Actor
    {
        public int id;
        public string Name;
        public bool IsPlayer;
    }

    [Serializable]
    public class Link
    {
        public int originConversationID;
        public int originDialogueID;
        public int destinationConversationID;
        public int destinationDialogueID;

        public Link() { }

        public Link(int originConversationID, int originDialogueID, int destinationConversationID, int destinationDialogueID)
        {
            this.originConversationID = originConversationID;
            this.originDialogueID = originDialogueID;
            this.destinationConversationID = destinationConversationID;
            this.destinationDialogueID = destinationDialogueID;
        }
    }

    [Serializable]
    public class DialogueEntry
    {
        public int id;
        public int conversationID;
        public int ActorID;
        public int ConversantID;
        public string DialogueText = "";
        /// <summary>Texts by language code; DialogueText is the default.</summary>
        public Dictionary<string, string> localizedText = new Dictionary<string, string>();
        public string Sequence = "";
        /// <summary>Lua condition; the entry is skipped when it is false.</summary>
        public string conditionsString = "";
        /// <summary>Lua run when the entry is reached.</summary>
        public string userScript = "";
        public List<Link> outgoingLinks = new List<Link>();

        /// <summary>The text in the current language, falling back to DialogueText.</summary>
        public string currentDialogueText =>
            Localization.Language is string language && localizedText.TryGetValue(language, out var text) && !string.IsNullOrEmpty(text)
                ? text : DialogueText;
    }

    [Serializable]
    public class Conversation
    {
        public int id;
        public string Title;
        public int ActorID;
        public int ConversantID;
        public List<DialogueEntry> dialogueEntries = new List<DialogueEntry>();

        public DialogueEntry GetDialogueEntry(int dialogueEntryID) => dialogueEntries.FirstOrDefault(e => e.id == dialogueEntryID);

        /// <summary>The START entry (ID 0), or the first entry.</summary>
        public DialogueEntry GetFirstDialogueEntry() => GetDialogueEntry(0) ?? dialogueEntries.FirstOrDefault();
    }

    public class DialogueDatabase : ScriptableObject
    {
        public List<Actor> actors = new List<Actor>();
        public List<Conversation> conversations = new List<Conversation>();

        public Actor GetActor(int id) => actors.FirstOrDefault(a => a.id == id);
        public Actor GetActor(string actorName) => actors.FirstOrDefault(a => a.Name == actorName);
        public Conversation GetConversation(int conversationID) => conversations.FirstOrDefault(c => c.id == conversationID);
        public Conversation GetConversation(string conversationTitle) => conversations.FirstOrDefault(c => c.Title == conversationTitle);

        public DialogueEntry GetDialogueEntry(Link link) =>
            link == null ? null : GetConversation(link.destinationConversationID)?.GetDialogueEntry(link.destinationDialogueID);
    }

    /// <summary>Holds the master database, into which loaded databases are merged.</summary>
    public class DatabaseManager
    {
        private DialogueDatabase _master;

        public DialogueDatabase masterDatabase => _master ? _master : (_master = ScriptableObject.CreateInstance<DialogueDatabase>());

        /// <summary>Adds a database's actors and conversations (an ID already present is not replaced).</summary>
        public void Add(DialogueDatabase database)
        {
            if (!database || database == masterDatabase) return;
            masterDatabase.actors.AddRange(database.actors.Where(a => masterDatabase.GetActor(a.id) == null));
            masterDatabase.conversations.AddRange(database.conversations.Where(c => masterDatabase.GetConversation(c.id) == null));
        }
    }
}
