// Stand-in for the Pixel Crushers Dialogue System (PixelCrushers.DialogueSystem): DialogueManager, the
// static front of the Dialogue Manager object — conversations, barks, the bound dialogue UI, the language.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PixelCrushers.DialogueSystem
{
    /// <summary>The Dialogue Manager's component; it merges its initial database when it wakes.</summary>
    public class DialogueSystemController : MonoBehaviour
    {
        public DialogueDatabase initialDatabase;
        public bool isInitialized { get; private set; }

        protected virtual void Awake()
        {
            DialogueManager.Register(this);
            DialogueManager.databaseManager.Add(initialDatabase);
            isInitialized = true;
        }
    }

    /// <summary>The current language code; "" is the default language.</summary>
    public static class Localization
    {
        public static string Language { get; set; } = "";
    }

    public static class DialogueManager
    {
        private static DialogueSystemController _instance;

        /// <summary>The live Dialogue Manager, or null (Unity's null) when the scene has none.</summary>
        public static DialogueSystemController instance =>
            _instance ? _instance : (_instance = Object.FindObjectOfType<DialogueSystemController>());

        internal static void Register(DialogueSystemController controller) => _instance = controller;

        public static DatabaseManager databaseManager { get; } = new DatabaseManager();
        public static DialogueDatabase masterDatabase => databaseManager.masterDatabase;

        /// <summary>The UI that conversations are shown on (set by UseDialogueUI).</summary>
        public static IDialogueUI dialogueUI { get; set; }

        public static ConversationController conversationController { get; private set; }
        public static bool isConversationActive => conversationController != null && conversationController.isActive;
        public static Transform currentConversant => conversationController?.conversant;

        public static void UseDialogueUI(GameObject gameObject)
        {
            if (gameObject) dialogueUI = gameObject.GetComponents<MonoBehaviour>().OfType<IDialogueUI>().FirstOrDefault() ?? dialogueUI;
        }

        public static void SetLanguage(string language) => Localization.Language = language ?? "";

        /// <summary>
        /// Starts the conversation between actor and conversant at the given entry (-1: from its START
        /// entry). Nothing starts if the title is unknown, another conversation is running, or no entry is
        /// valid.
        /// </summary>
        public static void StartConversation(string title, Transform actor = null, Transform conversant = null, int initialDialogueEntryID = -1)
        {
            var conversation = masterDatabase.GetConversation(title);
            if (conversation == null)
            {
                Debug.LogWarning($"Dialogue System: Conversation '{title}' not found in database.");
                return;
            }
            if (isConversationActive)
            {
                Debug.LogWarning($"Dialogue System: Another conversation is already active. Not starting '{title}'.");
                return;
            }
            var controller = new ConversationController(conversation, actor, conversant, dialogueUI);
            conversationController = controller;
            if (!controller.Start(initialDialogueEntryID) && conversationController == controller)
                conversationController = null;
        }

        public static void StopConversation() => conversationController?.End();

        public static void StopAllConversations() => StopConversation();

        internal static void OnEnded(ConversationController controller)
        {
            if (conversationController == controller) conversationController = null;
        }

        /// <summary>Hands the speaker's bark UI the next line of the bark conversation, in the history's order.</summary>
        public static void Bark(string conversationTitle, Transform speaker, BarkHistory barkHistory = null)
        {
            var conversation = masterDatabase.GetConversation(conversationTitle);
            if (conversation == null)
            {
                Debug.LogWarning($"Dialogue System: Bark conversation '{conversationTitle}' not found in database.");
                return;
            }
            var root = conversation.GetFirstDialogueEntry();
            IEnumerable<DialogueEntry> lines = root == null ? Enumerable.Empty<DialogueEntry>()
                : root.outgoingLinks.Count > 0 ? root.outgoingLinks.Select(masterDatabase.GetDialogueEntry) : new[] { root };
            var valid = lines.Where(e => e != null && Lua.IsTrue(e.conditionsString)).ToList();
            if (valid.Count == 0) return;
            var entry = valid[(barkHistory ?? new BarkHistory(BarkOrder.Random)).GetNextIndex(valid.Count)];
            Lua.Run(entry.userScript);
            var subtitle = ConversationController.CreateSubtitle(conversation, entry, speaker, null);
            var barkUI = speaker ? speaker.GetComponentInChildren<StandardBarkUI>(true) : null;
            if (barkUI) barkUI.Bark(subtitle);
        }
    }
}
