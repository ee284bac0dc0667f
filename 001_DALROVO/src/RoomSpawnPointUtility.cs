/*
 * Spawn-position helpers. FindSafeOffset tries random directions at a fixed distance until a small
 * circle there touches no Wall collider. TryGetExtraSpawn rolls the current cycle's extra-spawn
 * chance before calling it. Both draw from RngUtility.EntityRng, so the number of draws per call
 * shifts later results from that generator.
 */
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// 房间生物生成点的物理校验工具。
    /// 统一处理偏移安全性判定与多重生成（EndlessExtraSpawn）概率抽取。
    /// </summary>
    public static class RoomSpawnPointUtility
    {
        /// <summary>
        /// -1 marks the mask as not yet looked up; the getter resolves it on first use.
        /// </summary>
        private static int wallLayer = -1;

        private static int WallLayer
        {
            get
            {
                if (wallLayer == -1) wallLayer = LayerMask.GetMask("Wall");
                return wallLayer;
            }
        }

        /// <summary>
        /// 在 origin 周围尝试找一个无墙体碰撞的偏移位置，最多 <paramref name="maxAttempts"/> 次。
        /// 找不到安全位置则原位返回 origin。
        /// </summary>
        public static Vector3 FindSafeOffset(Vector3 origin, float offset, int maxAttempts = 8)
        {
            var rng = RngUtility.EntityRng;
            for (int i = 0; i < maxAttempts; i++)
            {
                float angle = RandomHelper.NextFloat(rng) * Mathf.PI * 2f;
                Vector3 candidate = origin + new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0) * offset;
                // A 0.3-radius circle overlapping any Wall collider rejects the candidate; after
                // maxAttempts rejections origin is returned unchanged.
                if (!Physics2D.OverlapCircle(candidate, 0.3f, WallLayer))
                    return candidate;
            }
            return origin;
        }

        /// <summary>
        /// 按当前循环的额外生成概率抽取，若命中则在 origin 周围找安全位置返回 true。
        /// 该判定以 RngUtility.EntityRng 驱动，保证确定性。
        /// </summary>
        public static bool TryGetExtraSpawn(Vector3 origin, out Vector3 spawnPos)
        {
            // spawnPos stays origin on every false return.
            spawnPos = origin;
            float chance = EndlessCycleTracker.GetExtraSpawnChance();
            // A chance of zero or less returns before any random draw, leaving the generator
            // untouched.
            if (chance <= 0f) return false;

            var config = ConfigInitSingleton<EndlessConfig>.Current;
            // Falls back to 1.5 units when no EndlessConfig is loaded.
            float offset = config != null ? config.ExtraSpawnOffset : 1.5f;

            // A hit needs a draw below chance, e.g. chance 0.25 succeeds only for draws under
            // 0.25.
            if (RandomHelper.NextFloat(RngUtility.EntityRng) >= chance)
                return false;

            spawnPos = FindSafeOffset(origin, offset);
            return true;
        }
    }
}
