/*
 * Wraps Unity 2D physics queries around two preallocated static buffers, and caches the Core
 * component found near hit objects. Each query comes in two forms. The out-count form returns the
 * shared buffer itself with the number of valid entries, while the other copies just those entries
 * into a new array. Every query reuses the same buffers, so entries from an out-count call must be
 * read before the next query of the same kind overwrites them. GetCore and its extension overloads
 * all go through one bounded LRU cache keyed by GameObject.
 */
using System.Collections.Generic;
using DALROVO.CoreSystem;
using UnityEngine;

namespace DALROVO.Utilities
{
    public static class PhysicUtilities
    {
        // 预分配缓冲区（避免GC）
        static readonly Collider2D[] collidersBuffer = new Collider2D[16];
        /// <summary>
        /// Holds at most 32 cast results and is shared by the BoxCast, Raycast, Linecast and
        /// CircleCast helpers, so each of them overwrites the others' results.
        /// </summary>
        static readonly RaycastHit2D[] hitsBuffer = new RaycastHit2D[32];

        // Core缓存（Dictionary + LRU清理）
        private static readonly Dictionary<GameObject, Core> coreCache = new Dictionary<GameObject, Core>();

        // LRU清理队列（限制缓存大小）
        private static readonly List<GameObject> lruOrder = new List<GameObject>();
        /// <summary>
        /// coreCache and lruOrder grow and shrink together, and GetCore evicts the oldest entry
        /// once 30 are stored, so neither exceeds 30.
        /// </summary>
        private const int MAX_CACHE_SIZE = 30;

        // 最近检测结果缓存
        private static int _lastOverlapCount;

        /// <summary>
        /// Converts a full-size rectangular world hitbox into the transform's local space.
        /// Callers decide when the anchor is captured, which keeps attack origin policy intentional.
        /// </summary>
        internal static Rect ConvertWorldHitBoxToLocal(
            Transform target,
            Vector3 worldOrigin,
            Rect hitBox,
            int facingDirection)
        {
            // hitBox.position is used as an offset from worldOrigin, and PosFromOffSet turns it
            // into a world point using facingDirection.
            var anchoredWorldCenter = VectorUtilities.PosFromOffSet(worldOrigin, hitBox.position, facingDirection);
            // InverseTransformPoint undoes the target's position, rotation and scale, giving the
            // point in the target's local space.
            var localCenter = target.InverseTransformPoint(anchoredWorldCenter);
            var lossyScale = target.lossyScale;
            // The size is divided by the absolute lossy scale so a flipped transform doesn't yield
            // a negative size: width 2 with lossy scale x of -0.5 gives local width 4.
            var localSize = new Vector2(
                hitBox.width / Mathf.Abs(lossyScale.x),
                hitBox.height / Mathf.Abs(lossyScale.y));

            return new Rect(localCenter, localSize);
        }

        // ==================== 计数查询 ====================

        /// <summary>
        /// 获取 OverlapCircle 的碰撞体数量（配合下方方法使用）
        /// </summary>
        /// <returns></returns>
        public static Collider2D[] OverlapCircle(Vector3 pos, float radius, LayerMask layerMask, out int count)
        {
            // NonAlloc returns how many entries it wrote; slots past count may still hold
            // colliders from earlier queries.
            count = Physics2D.OverlapCircleNonAlloc(pos, radius, collidersBuffer, layerMask);
            _lastOverlapCount = count;
            return collidersBuffer;
        }

        /// <summary>
        /// 圆形范围碰撞检测（适合范围伤害、触发器检测）
        /// </summary>
        public static Collider2D[] OverlapCircle(Vector3 pos, float radius, LayerMask layerMask)
        {
            var count = Physics2D.OverlapCircleNonAlloc(pos, radius, collidersBuffer, layerMask);
            // The copy is sized to count, so an empty overlap gives a zero-length array, not null.
            var result = new Collider2D[count];
            for (var i = 0; i < count; i++)
            {
                result[i] = collidersBuffer[i];
            }

            return result;
        }

        /// <summary>
        /// 获取 OverlapBox 的碰撞体数量（配合下方方法使用）
        /// </summary>
        public static Collider2D[] OverlapBox(this Vector3 pos, Vector2 size, float angle, LayerMask layerMask, out int count)
        {
            count = Physics2D.OverlapBoxNonAlloc(pos, size, angle, collidersBuffer, layerMask);
            return collidersBuffer;
        }

        /// <summary>
        /// 矩形范围碰撞检测（适合攻击判定）
        /// </summary>
        public static Collider2D[] OverlapBox(Vector3 pos, Vector2 size, float angle, LayerMask layerMask)
        {
            var count = Physics2D.OverlapBoxNonAlloc(pos, size, angle, collidersBuffer, layerMask);
            var result = new Collider2D[count];
            for (var i = 0; i < count; i++)
            {
                result[i] = collidersBuffer[i];
            }

            return result;
        }

        /// <summary>
        /// 获取 BoxCast 结果数量（配合下方方法使用）
        /// </summary>
        public static RaycastHit2D[] BoxCastHits(Vector3 pos, Vector2 size, float angle, Vector2 direction, float dist,
            LayerMask layerMask, out int count)
        {
            // A dist of exactly 0 is replaced with 0.1; any other value, negative included, passes
            // through unchanged.
            count = Physics2D.BoxCastNonAlloc(pos, size, angle, direction, hitsBuffer,
                dist == 0 ? 0.1f : dist, layerMask);

            return hitsBuffer;
        }

        /// <summary>
        /// 矩形射线检测（适合测量后用来检测障碍物/视线）
        /// 有返回内存分配（只分配实际数量），建议判定帧之外的场景使用
        /// 每帧使用请使用 out count 方式返回数量，然后再入 for 循环进行使用
        /// </summary>
        /// <param name="pos">射线起始位置</param>
        /// <param name="size">长方形宽高（A正常可以用hitbox宽高作为专参。注意，hitbox宽高都得从中心点往外拓展）</param>
        /// <param name="angle">角度</param>
        /// <param name="direction">射线方向（测量飞行物时，可以用飞行物正切速度）</param>
        /// <param name="dist">射线长度（一般来说当场景，加点空间感，用距离目标2倍以上长度，求一个范围的碰撞值的时候，距离0.1f就行了，防止相交)</param>
        /// <param name="layerMask">检测图层</param>
        /// <returns>检测到的RaycastHit2D数组（只包含实际碰撞结果）</returns>
        public static RaycastHit2D[] BoxCastHits(Vector3 pos, Vector2 size, float angle, Vector2 direction, float dist,
            LayerMask layerMask)
        {
            var count = Physics2D.BoxCastNonAlloc(pos, size, angle, direction, hitsBuffer,
                dist == 0 ? 0.1f : dist, layerMask);
            // Only the valid hits are copied, after the same 0-to-0.1 distance substitution as the
            // out form.
            var result = new RaycastHit2D[count];
            for (var i = 0; i < count; i++)
            {
                result[i] = hitsBuffer[i];
            }

            return result;
        }

        /// <summary>
        /// 获取 Raycast 结果数量（配合下方方法使用）
        /// </summary>
        public static RaycastHit2D[] RayHits(Vector3 pos, Vector2 direction, float dist,
            LayerMask layerMask, out int count)
        {
            count = Physics2D.RaycastNonAlloc(pos, direction, hitsBuffer,
                dist == 0 ? 0.1f : dist, layerMask);
            return hitsBuffer;
        }

        /// <summary>
        /// 单条线射线检测
        /// </summary>
        /// <param name="pos">射线起始位置</param>
        /// <param name="direction">射线方向</param>
        /// <param name="dist">射线长度（一般来说当场景，加点空间感，用距离目标2倍以上长度，求一个范围的碰撞值的时候，距离0.1f就行了，防止相交)</param>
        /// <param name="layerMask">触发图层</param>
        /// <returns>检测到的RaycastHit2D数组（只包含实际碰撞结果）</returns>
        public static RaycastHit2D[] RayHits(Vector3 pos, Vector2 direction, float dist,
            LayerMask layerMask)
        {
            var count = Physics2D.RaycastNonAlloc(pos, direction, hitsBuffer,
                dist == 0 ? 0.1f : dist, layerMask);
            var result = new RaycastHit2D[count];
            for (var i = 0; i < count; i++)
            {
                result[i] = hitsBuffer[i];
            }

            return result;
        }

        /// <summary>
        /// 单条线射线检测
        /// </summary>
        /// <param name="pos">射线起始位置</param>
        /// <param name="direction">射线方向</param>
        /// <param name="dist">射线长度（一般来说当场景，加点空间感，用距离目标2倍以上长度，求一个范围的碰撞值的时候，dist = 0.1f就行了，防止相交)</param>
        /// <param name="layerMask">触发图层</param>
        /// <returns>最近检测到的RaycastHit2D</returns>
        public static RaycastHit2D RayHit(Vector3 pos, Vector2 direction, float dist,
            LayerMask layerMask)
        {
            // Returns the first buffer entry when at least one hit exists, else a default hit
            // whose collider is null, which tests false as a bool.
            return Physics2D.RaycastNonAlloc(pos, direction, hitsBuffer,
                dist == 0 ? 0.1f : dist, layerMask) <= 0
                ? default
                : hitsBuffer[0];
        }

        /// <summary>
        /// 垂直密集射线，模拟“面检测”，用于视野、墙面判定等
        /// </summary>
        /// <param name="originPos">起点位置</param>
        /// <param name="yRange">扫描总高度（向上/下各一半）</param>
        /// <param name="rayCount">射线数</param>
        /// <param name="distance">射线长度，宽视野可加大</param>
        /// <param name="layerMask">碰撞层</param>
        /// <param name="pattern">扫描起始点方式，默认中心</param>
        public static RaycastHit2D MultiHorizontalRaycast(Vector3 originPos, float yRange, int rayCount,
            float distance, int layerMask, int facingDirection, VerticalRayPattern pattern = VerticalRayPattern.Centered)
        {
            // Spacing between rays: yRange 2 with rayCount 5 gives 0.5. One ray gives spacing 0,
            // and zero or fewer rays skip the loop and return a default hit.
            var step = rayCount > 1 ? yRange / (rayCount - 1) : 0f;

            for (var i = 0; i < rayCount; i++)
            {
                var yOffset = 0f;
                switch (pattern)
                {
                    case VerticalRayPattern.Centered:
                        // Centered spreads rays from -yRange/2 to +yRange/2; with the numbers
                        // above, offsets are -1, -0.5, 0, 0.5, 1. A single Centered ray sits at
                        // -yRange/2, not at the origin.
                        yOffset = -yRange / 2 + i * step;
                        break;
                    case VerticalRayPattern.Downward:
                        // Downward starts at the origin and goes down to -yRange; Upward mirrors
                        // it, up to +yRange.
                        yOffset = -i * step;
                        break;
                    case VerticalRayPattern.Upward:
                        yOffset = i * step;
                        break;
                }

                // The cast to Vector2 drops z. facingDirection 1 casts right and -1 casts left.
                var hit = RayHit(
                    (Vector2)originPos + new Vector2(0, yOffset),
                    Vector2.right * facingDirection,
                    distance,
                    layerMask
                );
                
                // Rays are tried in pattern order, and the first ray with any hit is returned, so
                // a closer hit on a later ray is never seen.
                if (hit)
                {
                    return hit;
                }
            }

            return default;
        }

        /// <summary>
        /// 获取 Linecast 结果数量（配合下方方法使用）
        /// </summary>
        /// <param name="pos"></param>
        /// <param name="end"></param>
        /// <param name="layerMask"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        public static RaycastHit2D[] LineHits(Vector3 pos, Vector3 end,
            LayerMask layerMask, out int count)
        {
            // Linecast takes an end point, not a distance, so no 0-to-0.1 substitution applies
            // here.
            count = Physics2D.LinecastNonAlloc(pos, end, hitsBuffer, layerMask);
            return hitsBuffer;
        }

        /// <summary>
        /// 线段检测（适合检测视线是否被遮挡）
        /// </summary>
        public static RaycastHit2D[] LineHits(Vector3 pos, Vector3 end,
            LayerMask layerMask)
        {
            var count = Physics2D.LinecastNonAlloc(pos, end, hitsBuffer, layerMask);
            var result = new RaycastHit2D[count];
            for (var i = 0; i < count; i++)
            {
                result[i] = hitsBuffer[i];
            }

            return result;
        }

        public static RaycastHit2D Linecast(Vector3 pos, Vector3 end,
            LayerMask layerMask)
        {
            // Same shape as RayHit: the first buffer entry, or a default hit when nothing was
            // found.
            return Physics2D.LinecastNonAlloc(pos, end, hitsBuffer, layerMask) <= 0 ? default : hitsBuffer[0];
        }

        /// <summary>
        /// 获取 CircleCast 结果数量（配合下方方法使用）
        /// </summary>
        /// <param name="pos"></param>
        /// <param name="radius"></param>
        /// <param name="direction"></param>
        /// <param name="dist"></param>
        /// <param name="layerMask"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        public static RaycastHit2D[] CircleHits(Vector3 pos, float radius, Vector2 direction,
            float dist, LayerMask layerMask, out int count)
        {
            // Same 0-to-0.1 distance substitution as the other casts.
            count = Physics2D.CircleCastNonAlloc(pos, radius, direction, hitsBuffer,
                dist == 0 ? 0.1f : dist, layerMask);
            return hitsBuffer;
        }

        /// <summary>
        /// 圆形扫掠检测（适合投射物碰撞）
        /// </summary>
        /// <returns>检测到的RaycastHit2D数组（只包含实际碰撞结果）</returns>
        public static RaycastHit2D[] CircleHits(Vector3 pos, float radius, Vector2 direction,
            float dist, LayerMask layerMask)
        {
            var count = Physics2D.CircleCastNonAlloc(pos, radius, direction, hitsBuffer,
                dist == 0 ? 0.1f : dist, layerMask);
            var result = new RaycastHit2D[count];
            for (var i = 0; i < count; i++)
            {
                result[i] = hitsBuffer[i];
            }

            return result;
        }

        // ==================== Core组件缓存辅助方法 ====================

        /// <summary>
        /// 获取碰撞对象上的Core组件（带LRU缓存）
        /// </summary>
        /// <param name="hit">碰撞对象</param>
        /// <returns>返回获取到的Core（未找到时为空）</returns>
        public static Core GetCore(GameObject hit)
        {
            // 从缓存中获取Core
            if (coreCache.TryGetValue(hit, out var cached))
            {
                // LRU：移动到末尾（表示最近使用）
                lruOrder.Remove(hit);
                // Together with the Remove above, this moves a cached object to the end of
                // lruOrder, so index 0 always holds the least recently used entry.
                lruOrder.Add(hit);
                return cached;
            }

            // GetComponentInChildren checks hit itself first, then its children; parents are
            // searched only if that finds nothing, so a child's Core wins over a parent's.
            var core = hit.GetComponentInChildren<Core>();
            if (!core)
            {
                core = hit.GetComponentInParent<Core>();
            }

            // 如果找到Core组件，缓存它
            if (core)
            {
                // LRU清理：如果缓存满了，移除最少使用的对象
                if (coreCache.Count >= MAX_CACHE_SIZE)
                {
                    // Eviction drops lruOrder[0] from both collections; with 30 cached, storing a
                    // 31st Core evicts the oldest and the count stays 30.
                    var lruObj = lruOrder[0];
                    lruOrder.RemoveAt(0);
                    coreCache.Remove(lruObj);
                }

                // Only found Cores are stored; an object without one isn't cached, so each lookup
                // for it repeats both component searches and returns null.
                coreCache[hit] = core;
                lruOrder.Add(hit);
            }

            return core;
        }

        // ==================== Core组件缓存辅助方法 ====================
        /// <summary>
        /// 获取碰撞对象的core
        /// </summary>
        /// <param name="hit"></param>
        /// <returns></returns>
        public static Core GetCore(this RaycastHit2D hit) => GetCore(hit.transform.gameObject);

        /// <summary>
        /// 获取Transform节点的core
        /// </summary>
        /// <param name="transform"></param>
        /// <returns></returns>
        public static Core GetCore(this Transform transform) => GetCore(transform.gameObject);

        /// <summary>
        /// Whether the object's body is asleep, the state in which its presentation may rest too.
        /// </summary>
        public static bool Sleep(this Transform transform) =>
            transform.TryGetComponent(out Rigidbody2D body) && body.IsSleeping();

        /// <summary>
        /// 获取Collider2D身上的Core
        /// </summary>
        /// <param name="collider2D"></param>
        /// <returns></returns>
        public static Core GetCore(this Collider2D collider2D) => GetCore(collider2D.transform);
    }
}
