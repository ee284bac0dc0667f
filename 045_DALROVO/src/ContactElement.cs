using Cysharp.Threading.Tasks;
using DALROVO.POBUtilities;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Scripting.APIUpdating;
using UnityEngine.UI;

namespace DALROVO
{
    /// <summary>
    /// One entry in the contact list; the avatar loads asynchronously and the other fields are
    /// written after it arrives.
    /// </summary>
    [MovedFrom(true, null, "POB.Runtime")]
    public class ContactElement : MonoBehaviour,ISelectHandler, IDeselectHandler
    {
        [SerializeField] private Image avatarImage;
        [SerializeField] private TMP_Text nameText;
        [SerializeField] private TMP_Text previewText;
        [SerializeField] private GameObject unreadIndicator;
        [SerializeField] private Button selectButton;
        [SerializeField] private Image selectionHighlight;

        private ContactData contactData;
        private MessagePanel panel;
        private int updateVersion;

        public ContactData Data => contactData;

        private void Awake()
        {
            if (selectButton) selectButton.onClick.AddListener(OnClick);
        }

        private void OnDestroy()
        {
            if (selectButton) selectButton.onClick.RemoveListener(OnClick);
            // Bumping the version makes any avatar load still in flight discard its result instead
            // of touching destroyed UI.
            updateVersion++;
        }

        public void Initialize(MessagePanel panel, ContactData data)
        {
            this.panel = panel;
            this.contactData = data;
            UpdateUI();
        }

        public void UpdateUI()
        {
            UpdateUIAsync().Forget();
        }
        
        /// <summary>
        /// Each call takes a new version number, and only the newest call may write to the UI, so
        /// out-of-order avatar loads cannot leave a stale avatar or name.
        /// </summary>
        private async UniTaskVoid UpdateUIAsync()
        {
            if (contactData == null)
            {
                return;
            }
        
            var version = ++updateVersion;
            // The data is captured locally so the later check can see whether Initialize swapped
            // in another contact during the await.
            var data = contactData;
            Sprite avatar = null;
        
            if (avatarImage)
            {
                avatar = await MessageManager.Instance.GetContactAvatarAsync(data.ActorName);
            }
        
            // The check is needed after the await because the element may have been destroyed,
            // reinitialized or refreshed again; !this uses Unity's destroyed-object check.
            if (version != updateVersion || contactData != data || !this)
            {
                return;
            }
        
            // If no avatar comes back, the previous sprite is kept.
            if (avatarImage && avatar)
            {
                avatarImage.sprite = avatar;
            }
        
            if (nameText)
            {
                nameText.text = LocalizationUtilities.GetActorName(data.ActorName);
            }
        
            if (previewText)
            {
                previewText.text = data.GetLastChapterTitle();
            }
        
            if (unreadIndicator)
            {
                unreadIndicator.SetActive(data.HasUnread);
            }
        }

        public void SetSelected(bool selected)
            {
                if (selectionHighlight) selectionHighlight.enabled = selected;
            }

            private void OnClick()
            {
                panel?.OnContactClicked(this);
            }

            public void OnSelect(UnityEngine.EventSystems.BaseEventData eventData)
            {
                SetSelected(true);
            }

            public void OnDeselect(UnityEngine.EventSystems.BaseEventData eventData)
            {
                SetSelected(false);
            }
        }
    }
