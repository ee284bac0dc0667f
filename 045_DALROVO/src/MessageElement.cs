using TMPro;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using UnityEngine.UI;

namespace DALROVO
{
    /// <summary>
    /// A single message bubble; player lines are right-aligned with the avatar hidden, and
    /// character lines are left-aligned with the avatar shown.
    /// </summary>
    [MovedFrom(true, null, "POB.Runtime")]
    public class MessageElement : MonoBehaviour
    {
        [SerializeField] private Image avatarImage;
        [SerializeField] private TMP_Text contentText;
        [SerializeField] private Image bubbleBackground;
        [SerializeField] private RectTransform bubbleRect;
        [SerializeField] private HorizontalLayoutGroup layoutGroup;

        private MessageData messageData;

        [Header("布局设置")] [SerializeField] private Color npcBubbleColor = new Color(0.25f, 0.25f, 0.35f);
        [SerializeField] private Color playerBubbleColor = new Color(0.3f, 0.5f, 0.8f);

        public void Initialize(MessageData data, Sprite avatar = null)
        {
            this.messageData = data;

            if (contentText) contentText.text = data.Content;

            // With no sprite given, the avatar keeps whatever sprite it already had, such as a
            // prefab default or one from earlier use.
            if (avatarImage && avatar) avatarImage.sprite = avatar;

            // Each branch sets color, alignment, order and avatar visibility, so a pooled element
            // can switch sides without keeping any old styling.
            if (data.IsFromPlayer)
                SetAsPlayerMessage();
            else
                SetAsNpcMessage();
        }

        public void SetAsPlayerMessage()
        {
            if (bubbleBackground) bubbleBackground.color = playerBubbleColor;
            if (layoutGroup)
            {
                layoutGroup.childAlignment = TextAnchor.MiddleRight;
                // Reversing the order puts the bubble on the right-hand side for player lines.
                layoutGroup.reverseArrangement = true;
            }

            if (avatarImage) avatarImage.gameObject.SetActive(false);
        }

        public void SetAsNpcMessage()
        {
            if (bubbleBackground) bubbleBackground.color = npcBubbleColor;
            if (layoutGroup)
            {
                layoutGroup.childAlignment = TextAnchor.MiddleLeft;
                layoutGroup.reverseArrangement = false;
            }

            if (avatarImage) avatarImage.gameObject.SetActive(true);
        }
    }
}
