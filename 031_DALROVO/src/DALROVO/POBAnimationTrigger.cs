using UnityEngine;

namespace DALROVO
{
    [RequireComponent(typeof(BoxCollider2D))]
    public class POBAnimationTrigger : MonoBehaviour
    {
        [SerializeField]
        private string enterTrigger = "enter";

        [SerializeField]
        private string exitTrigger = "exit";

        [SerializeField]
        private Rect collRect;

        private Animator animator;
        private BoxCollider2D boxCollider;

        private void Awake()
        {
            // 获取动画器组件（支持子对象）
            animator = GetComponentInChildren<Animator>();
            boxCollider = gameObject.GetOrAddComponent<BoxCollider2D>();
            gameObject.layer = LayerMask.NameToLayer("Interactable");
            boxCollider.isTrigger = true;

            boxCollider.offset = collRect.position;
            boxCollider.size = collRect.size;

            if (!animator)
                Debug.LogWarning("Animator not found on the GameObject or its children.", this);

            if (string.IsNullOrEmpty(enterTrigger) || string.IsNullOrEmpty(exitTrigger))
                Debug.LogWarning("Enter and/or Exit Trigger names are not set.", this);
        }

        private void OnTriggerEnter2D(Collider2D collision)
        {
            if (animator && !string.IsNullOrEmpty(enterTrigger))
                animator.SetTrigger(enterTrigger);
        }

        private void OnTriggerExit2D(Collider2D collision)
        {
            if (animator && !string.IsNullOrEmpty(exitTrigger))
                animator.SetTrigger(exitTrigger);
        }
#if UNITY_EDITOR
        private void OnDrawGizmosSelected()
        {
            Gizmos.color = Color.blue;
            Gizmos.DrawWireCube((Vector2)(transform.position + (Vector3)collRect.position), collRect.size);
        }
#endif
    }
}
