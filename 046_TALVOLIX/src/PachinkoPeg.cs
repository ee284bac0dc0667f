/*
 * Configures one peg per Init call. Init scales the peg so its circle collider radius matches the
 * board's pegRadius, makes the body static, and picks a colour and a physics material by PegKind.
 * RotatingCross and MovingPaddle kinds hand their shape over to child Rotator or Mover objects and
 * switch off the peg's own collider and sprite. PachinkoGame calls Init right after taking each
 * peg from the pool, and every call resets the kind, scale, visibility and attachments.
 */
using DALROVO;
using UnityEngine;

namespace TALVOLIX
{
    /// <summary>
    /// 钉子组件：负责 Peg 的视觉和物理表现，并按种类激活附属的 Mover / Rotator。
    /// </summary>
    [UnityEngine.Scripting.APIUpdating.MovedFrom(true, null, "POB.Runtime")] // 之前在Scene中被引用
    [DisallowMultipleComponent]
    public class PachinkoPeg : MonoBehaviour
    {
        [Header("Refs")] [SerializeField] private SpriteRenderer sprite;
        [SerializeField] private Rigidbody2D rb;
        [SerializeField] private CircleCollider2D circle;

        [SerializeField] private PachinkoPegMover movingAttachment;
        [SerializeField] private PachinkoPegRotator rotatingAttachment;

        /// <summary>
        /// One colour per kind; a kind without a case in ApplyVisual keeps normalColor.
        /// </summary>
        [Header("Colors")] public Color normalColor = Color.white;
        public Color bouncyColor = new Color(0.4f, 0.8f, 1f);
        public Color heavyColor = new Color(0.8f, 0.7f, 0.5f);
        public Color hazardColor = new Color(1f, 0.3f, 0.3f);
        public Color patternColor = new Color(1f, 0.9f, 0.4f);
        public Color textColor = new Color(0.9f, 1f, 0.6f);

        /// <summary>
        /// If bouncyMat, heavyMat or hazardMat is null, ApplyPhysics falls back to normalMat.
        /// </summary>
        [Header("Physics Materials")] public PhysicsMaterial2D normalMat;
        public PhysicsMaterial2D bouncyMat;
        public PhysicsMaterial2D heavyMat;
        public PhysicsMaterial2D hazardMat;

        private PegKind _kind;

        private void Awake()
        {
            // A child sprite is preferred, and one is added to the peg itself only if none exists.
            // rb and circle are always reassigned from this GameObject.
            if (sprite == null) sprite = GetComponentInChildren<SpriteRenderer>();
            if (sprite == null) sprite = gameObject.GetOrAddComponent<SpriteRenderer>();
            rb = gameObject.GetOrAddComponent<Rigidbody2D>();
            circle = gameObject.GetOrAddComponent<CircleCollider2D>();
        }

        public void Init(PegKind kind, PachinkoBoardParams pachinkoBoardParams)
        {
            _kind = kind;

            // 目标尺寸（世界大小）
            var diameter = pachinkoBoardParams.pegRadius;

            // 绑定组件（防止 prefab 上没挂完整）
            if (rb == null) rb = GetComponent<Rigidbody2D>();
            if (circle == null) circle = GetComponent<CircleCollider2D>();
            if (sprite == null) sprite = GetComponentInChildren<SpriteRenderer>();

            // 钉子是固定障碍：使用 Static 刚体
            if (rb != null)
            {
                rb.bodyType = RigidbodyType2D.Static;
            }

            // 让 CircleCollider2D.radius * scale 严格等于 diameter
            if (circle != null)
            {
                // 等比缩放 X / Y
                float baseRadius = circle.radius;
                if (baseRadius > 0f)
                {
                    // Example: a prefab collider radius of 0.5 and a pegRadius of 0.2 give a scale
                    // of 0.4.
                    float scale = diameter / baseRadius;
                    transform.localScale = new Vector3(scale, scale, 1f);
                }
                else
                {
                    // 理论上不应该出现 radius=0，用 fallback
                    transform.localScale = Vector3.one * diameter;
                }
            }

            // 移动型钉子：设定水平活动范围
            if (kind == PegKind.MovingPaddle)
            {
                // The peg's size value is passed as extraInnerMargin. Each side of the paddle's
                // range therefore shrinks by half a peg spacing plus that value.
                movingAttachment.InitBounds(pachinkoBoardParams, diameter);
            }

            // ApplyDynamicBehaviour runs last, so its sprite and collider enabled flags win over
            // the earlier steps.
            ApplyVisual();
            ApplyPhysics();
            ApplyDynamicBehaviour(); // 根据种类激活附属 Mover / Rotator 脚本
        }

        /// <summary>
        /// 先关闭全部附属脚本，再按种类重新激活，使 Rotator / Mover 在 OnEnable 中读到 Init 之后的位置。
        /// </summary>
        private void ApplyDynamicBehaviour()
        {
            if (rotatingAttachment)
            {
                rotatingAttachment.gameObject.SetActive(false);
            }

            if (movingAttachment)
            {
                movingAttachment.gameObject.SetActive(false);
            }

            switch (_kind)
            {
                case PegKind.RotatingCross:
                    if (rotatingAttachment)
                    {
                        rotatingAttachment.gameObject.SetActive(true);
                    }

                    // The attachment supplies the shape, so the peg's own circle and sprite are
                    // switched off. The default case turns them back on for pooled pegs reused as
                    // plain kinds.
                    circle.enabled = false;
                    sprite.enabled = false;
                    break;
                case PegKind.MovingPaddle:
                    if (movingAttachment)
                    {
                        movingAttachment.gameObject.SetActive(true);
                    }

                    circle.enabled = false;
                    sprite.enabled = false;
                    break;
                default:
                    circle.enabled = true;
                    sprite.enabled = true;
                    break;
            }
        }

        private void ApplyVisual()
        {
            if (sprite == null) return;

            Color color = normalColor;
            switch (_kind)
            {
                case PegKind.Normal:
                    color = normalColor;
                    break;
                case PegKind.Bouncy:
                    color = bouncyColor;
                    break;
                case PegKind.Heavy:
                    color = heavyColor;
                    break;
                case PegKind.Hazard:
                    color = hazardColor;
                    break;
                case PegKind.Pattern:
                    color = patternColor;
                    break;
                case PegKind.TextP:
                case PegKind.TextO:
                case PegKind.TextB:
                    color = textColor;
                    break;
            }

            sprite.color = color;
        }

        private void ApplyPhysics()
        {
            // The material is set on the collider only; rb is checked but not otherwise used.
            if (rb == null || circle == null) return;

            PhysicsMaterial2D material = normalMat;
            switch (_kind)
            {
                case PegKind.Normal:
                    material = normalMat;
                    break;
                case PegKind.Bouncy:
                    material = bouncyMat != null ? bouncyMat : normalMat;
                    break;
                case PegKind.Heavy:
                    material = heavyMat != null ? heavyMat : normalMat;
                    break;
                case PegKind.Hazard:
                case PegKind.Pattern:
                case PegKind.TextP:
                case PegKind.TextO:
                case PegKind.TextB:
                    // Hazard, Pattern and the three text kinds all share hazardMat.
                    material = hazardMat != null ? hazardMat : normalMat;
                    break;
            }

            circle.sharedMaterial = material;
        }
    }
}
