/*
 * Builds a horizontal chain of rope segment instances under this object and links each one to the
 * previous through its HingeJoint2D. Segments are laid out segmentSpacing apart from this object's
 * position, and optional start and end supports are made static, collisionless and invisible so
 * they pin the ends. GenerateRopeBridge first destroys every child through ClearRopeBridge, so
 * regenerating replaces the whole bridge, including any extra supportPrefab instance. The
 * component also runs in Edit Mode, so Start can build the bridge in the editor.
 */
using UnityEngine;

namespace DALROVO.Environment
{
    [ExecuteInEditMode]
    public class RopeGenerator : MonoBehaviour
    {
        [SerializeField]
        private int segmentCount = 10;  // 生成的绳段数量
        [SerializeField]
        private float segmentSpacing = 1f;  // 每个绳段之间的距离
        [SerializeField]
        private GameObject ropeSegmentPrefab;  // 绳段预制体
        [SerializeField]
        private GameObject supportPrefab;  // 固定支撑预制体
        [SerializeField]
        private bool generateOnStart = true;  // 控制是否在游戏开始时生成绳子
        [SerializeField]
        private bool addStaticSupportAtStart = true;  // 控制是否在起点添加静态物体
        [SerializeField]
        private bool addStaticSupportAtEnd = true;  // 控制是否在终点添加静态物体
        [SerializeField]
        private bool useSupportPrefabAtEnd = false;  // 控制是否使用支撑预制体

        private GameObject[] ropeSegments;  // 存储生成的绳段

        private void Start()
        {
            if (generateOnStart)
            {
                GenerateRopeBridge();
            }
        }

        /// <summary>
        /// The array holds segmentCount plus one slot per enabled support; for example 10 segments
        /// with both supports gives 12 elements, where index 0 and index 11 are supports.
        /// </summary>
        public void GenerateRopeBridge()
        {
            // 先清空现有的绳子
            ClearRopeBridge();

            // 计算绳段总数（包括起始和末端的支撑物体）
            ropeSegments = new GameObject[segmentCount + (addStaticSupportAtStart ? 1 : 0) + (addStaticSupportAtEnd ? 1 : 0)];

            // 为每个绳段创建物体并连接
            for (int i = 0; i < ropeSegments.Length; i++)
            {
                // Only the first and last indices can be supports, and only when their matching
                // flag is set.
                bool isSupport = (addStaticSupportAtStart && i == 0) || (addStaticSupportAtEnd && i == ropeSegments.Length - 1);
                bool isLast = (i == ropeSegments.Length - 1);

                // 计算位置
                float posX = transform.position.x + (i - (addStaticSupportAtStart ? 0 : 1)) * segmentSpacing;
                // Before this, posX is origin.x plus (i - k) times segmentSpacing, with k 0 when a
                // start support exists and 1 otherwise, so with spacing 1 and no start support
                // index 0 sits at origin.x - 1; an end support instead copies the previous
                // element's x so it overlaps the last rope segment.
                if (isLast && addStaticSupportAtEnd)
                {
                    posX = ropeSegments[i - 1].transform.position.x; // 让支撑物体和最后一个绳段对齐
                }

                // 创建绳段或支撑物体
                ropeSegments[i] = Instantiate(ropeSegmentPrefab, new Vector3(posX, transform.position.y, transform.position.z), Quaternion.identity, transform);
                // Names carry the array index, for example "Support Segment 0" and "Rope Segment
                // 1".
                ropeSegments[i].name = isSupport ? $"Support Segment {i}" : $"Rope Segment {i}";

                // 如果是支撑物体，设置为静态
                if (isSupport)
                {
                    // Supports come from the same rope prefab, so the body is made static to
                    // anchor the chain while the collider and sprite are switched off, leaving an
                    // invisible fixed pin.
                    Rigidbody2D rb = ropeSegments[i].GetComponent<Rigidbody2D>();
                    if (rb != null)
                    {
                        rb.bodyType = RigidbodyType2D.Static; // 设置为静态物体
                    }

                    // 禁用碰撞体和贴图渲染
                    Collider2D collider = ropeSegments[i].GetComponent<Collider2D>();
                    if (collider != null)
                    {
                        collider.enabled = false; // 禁用碰撞体
                    }

                    SpriteRenderer spriteRenderer = ropeSegments[i].GetComponent<SpriteRenderer>();
                    if (spriteRenderer != null)
                    {
                        spriteRenderer.enabled = false; // 禁用贴图渲染
                    }
                }

                // 连接铰链关节
                if (i > 0)
                {
                    HingeJoint2D hingeJoint = ropeSegments[i].GetComponent<HingeJoint2D>();
                    if (hingeJoint != null)
                    {
                        // Each element after the first hangs from the previous element's body, so
                        // the chain is held by a static start support when one exists.
                        hingeJoint.connectedBody = ropeSegments[i - 1].GetComponent<Rigidbody2D>();

                        // Only the end support reaches here: either a separate supportPrefab
                        // instance is placed at its position, or both anchors are zeroed so its
                        // pivot coincides with the overlapping last rope segment.
                        if (isLast && addStaticSupportAtEnd)
                        {
                            if (useSupportPrefabAtEnd && supportPrefab != null)
                            {
                                // 如果使用支撑预制体，则在最后一个绳段位置实例化支撑预制体
                                GameObject supportInstance = Instantiate(supportPrefab, ropeSegments[i].transform.position, Quaternion.identity, transform);
                            }
                            else
                            {
                                // 最后一个绳段和支撑物体的铰链关节位置设置为重叠
                                hingeJoint.connectedAnchor = Vector2.zero;
                                hingeJoint.anchor = Vector2.zero;
                                // Left on, auto-configuration would recompute connectedAnchor from
                                // current positions and replace the zero set above.
                                hingeJoint.autoConfigureConnectedAnchor = false; // 禁用自动配置，确保物体重叠
                            }
                        }
                    }
                }
            }
        }

        public void ClearRopeBridge()
        {
            while (transform.childCount > 0)
            {
                // DestroyImmediate is needed because the loop waits on childCount, which a
                // deferred Destroy would not lower until the frame ends, and because this also
                // runs in Edit Mode.
                DestroyImmediate(transform.GetChild(0).gameObject);
            }
        }

    }
}
