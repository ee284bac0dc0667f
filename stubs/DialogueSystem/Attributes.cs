// Stand-in for the Pixel Crushers Dialogue System (PixelCrushers.DialogueSystem): the inspector attributes
// that pick a conversation or an actor from the database (editor drawing only; they hold their options).
using UnityEngine;

namespace PixelCrushers.DialogueSystem
{
    public sealed class ConversationPopupAttribute : PropertyAttribute
    {
        public bool showReferenceDatabase;
        public bool showFilter;

        public ConversationPopupAttribute(bool showReferenceDatabase = false, bool showFilter = true)
        {
            this.showReferenceDatabase = showReferenceDatabase;
            this.showFilter = showFilter;
        }
    }

    public sealed class ActorPopupAttribute : PropertyAttribute
    {
        public bool showReferenceDatabase;
        public ActorPopupAttribute(bool showReferenceDatabase = false) => this.showReferenceDatabase = showReferenceDatabase;
    }
}
