/*
 * Defers projectile hit events from the moment a hit is detected to this component's LateUpdate.
 * EnqueueHit copies the raycast results into an array rented from the shared pool and appends it
 * to pendingHits, together with the projectile's spawn generation. LateUpdate swaps the two lists
 * and fires the on-hit event, then the after-hit event, for each entry. It skips entries whose
 * projectile was destroyed, deactivated or respawned, and returns each array to the pool. A
 * freeze-frame request or a thrown handler pushes the unprocessed entries back to the front of
 * pendingHits. Removal can be called from inside handlers, so activeProcessingHitArray marks the
 * array in use to keep it from being returned twice.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using UnityEngine;

namespace DALROVO.Projectiles
{
    /// <summary>
    /// 命中延遲處理器。
    /// 於 LateUpdate 處理本幀累積的命中隊列並歸還池化陣列，
    /// 處理期間若請求了凍結幀，剩餘命中延至下一幀處理。
    /// </summary>
    public class HitboxUpdater : MonoBehaviour
    {
        /// <summary>
        /// Arrays are returned without clearing, so EnqueueHit blanks the unused tail itself.
        /// </summary>
        private static readonly ArrayPool<RaycastHit2D> HitPool = ArrayPool<RaycastHit2D>.Shared;

        // 待處理命中佇列；Item4 記錄入隊時的 Projectile.SpawnGeneration，用於檢查命中是否仍有效
        private static List<(Projectile, RaycastHit2D[], int, int, Vector2)> pendingHits = new List<(Projectile, RaycastHit2D[], int, int, Vector2)>(32);
        /// <summary>
        /// The list LateUpdate iterates. It is swapped with pendingHits each frame and is empty
        /// outside LateUpdate.
        /// </summary>
        private static List<(Projectile, RaycastHit2D[], int, int, Vector2)> processingHits = new List<(Projectile, RaycastHit2D[], int, int, Vector2)>(32);
        /// <summary>
        /// Non-null only while one entry's handlers run. Removal paths compare against it and leave
        /// that array for LateUpdate's finally block to return.
        /// </summary>
        private static RaycastHit2D[] activeProcessingHitArray;

        /// <summary>
        /// ClearAllPendingHits does nothing until Initialize has set this.
        /// </summary>
        private static HitboxUpdater instance;

        // 初始處理：場景載入後自動建立處理器
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Initialize()
        {
            // Prevents a second processor from being created if this runs again.
            if (instance) return;

            var go = new GameObject("[HitboxUpdater]");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<HitboxUpdater>();
        }

        /// <summary>將命中資料複製至池化陣列並加入隊列，命中事件於之後的 LateUpdate 觸發。</summary>
        public static void EnqueueHit(Projectile proj, RaycastHit2D[] hits, int count, Vector2 approachDirection)
        {
            if (!proj || count <= 0) return;

            // 將 ArrayPool 取得的陣列填充至 count；清除尾部的舊數據，避免遍歷時命中幽靈
            RaycastHit2D[] copy = HitPool.Rent(count);
            // Rent may return a longer array than requested, for example length 8 for count 5.
            // Item3 therefore stores the valid count.
            for (int i = 0; i < count; i++) copy[i] = hits[i];
            for (int i = count; i < copy.Length; i++) copy[i] = default;

            // The generation snapshot lets LateUpdate ignore this hit if the projectile is
            // recycled before it runs.
            pendingHits.Add((proj, copy, count, proj.SpawnGeneration, approachDirection));
        }

        /// <summary>從兩個待處理隊列中移除該 Projectile 尚未處理的命中記錄，防止池化對象於 LateUpdate 處理已關閉的 GameObject 的命中。</summary>
        public static void RemovePendingHits(Projectile proj)
        {
            if (proj == null) return;

            RemoveHitsFromQueue(pendingHits, proj, returnArrays: true);

            // Outside a handler, entries can be removed outright. During LateUpdate, RemoveAt
            // would shift the indices the loop is walking, so matching entries are blanked
            // instead.
            if (activeProcessingHitArray == null)
            {
                RemoveHitsFromQueue(processingHits, proj, returnArrays: true);
                return;
            }

            TombstoneProcessingHits(proj);
        }

        private void LateUpdate()
        {
            if (pendingHits.Count == 0) return;

            // 雙緩衝：交換兩個隊列後處理，處理期間新加入的命中會進入另一隊列，留待下一幀處理
            var temp = processingHits;
            processingHits = pendingHits;
            pendingHits = temp;

            // Count is re-read each pass because ClearAllPendingHits, called from a handler, can
            // empty the list.
            for (int i = 0; i < processingHits.Count; i++)
            {
                var (proj, hitArray, hitCount, generation, approachDir) = processingHits[i];

                // 彈丸已銷毀、非活躍或已重新生成時略過此命中
                if (!IsHitStillValid(proj, generation))
                {
                    ReturnHitArray(hitArray);
                    // A default entry has a null array, so DeferRemainingProcessingHits skips it.
                    processingHits[i] = default;
                    continue;
                }

                // This is a snapshot compared after the handlers to detect a freeze request made
                // during this hit.
                int freezeFrame = POBTimeManager.FreezeFrameRequestVersion;
                var ctx = new ProjectileHitContext(hitArray, hitCount, approachDir);
                Exception hitException = null;

                // 標記正在處理的陣列，讓事件回調中呼叫的 RemovePendingHits 不會提前歸還此陣列
                activeProcessingHitArray = hitArray;
                try
                {
                    // 先觸發命中事件，彈丸仍有效時再觸發命中後事件
                    SubjectEvent<ProjectileOnHitEvent, Projectile, ProjectileHitContext>.Trigger(proj, ctx);
                    // The on-hit handler may have deactivated or respawned the projectile.
                    if (IsHitStillValid(proj, generation))
                    {
                        SubjectEvent<ProjectileOnAfterHitEvent, Projectile, ProjectileHitContext>.Trigger(proj, ctx);
                    }
                }
                catch (Exception ex)
                {
                    hitException = ex;
                }
                finally
                {
                    activeProcessingHitArray = null;
                    ReturnHitArray(hitArray);
                    // The bounds check guards against a handler that called ClearAllPendingHits.
                    if (i < processingHits.Count)
                        processingHits[i] = default;
                }

                if (hitException != null)
                {
                    // Unprocessed entries are saved before clearing, and the rethrow keeps the
                    // original stack trace.
                    DeferRemainingProcessingHits(i + 1);
                    processingHits.Clear();
                    ExceptionDispatchInfo.Capture(hitException).Throw();
                }

                // 處理期間請求了凍結幀：剩餘命中延至下一幀
                if (POBTimeManager.FreezeFrameRequestVersion != freezeFrame)
                {
                    // For example, with 5 entries and a freeze requested at index 1, entries 2 to
                    // 4 run next frame.
                    DeferRemainingProcessingHits(i + 1);
                    break;
                }
            }

            processingHits.Clear();
        }

        private static void DeferRemainingProcessingHits(int startIndex)
        {
            if (startIndex >= processingHits.Count) return;

            // Inserting at a rising index keeps the deferred entries in order and ahead of hits
            // enqueued by this frame's handlers.
            int insertIndex = 0;
            for (int j = startIndex; j < processingHits.Count; j++)
            {
                var entry = processingHits[j];
                // Skips entries that were tombstoned or already processed.
                if (entry.Item2 == null) continue;

                pendingHits.Insert(insertIndex, entry);
                insertIndex++;
            }
        }

        // 清除所有待處理的命中並歸還陣列
        public static void ClearAllPendingHits()
        {
            if (instance == null) return;

            foreach (var (_, hitArray, _, _, _) in pendingHits)
                ReturnHitArray(hitArray);

            foreach (var (_, hitArray, _, _, _) in processingHits)
            {
                // LateUpdate's finally block returns the active array.
                if (hitArray != activeProcessingHitArray)
                    ReturnHitArray(hitArray);
            }

            pendingHits.Clear();
            processingHits.Clear();
        }

        private static void TombstoneProcessingHits(Projectile proj)
        {
            for (int i = processingHits.Count - 1; i >= 0; i--)
            {
                var entry = processingHits[i];
                if (!ReferenceEquals(entry.Item1, proj)) continue;

                if (entry.Item2 != activeProcessingHitArray)
                    ReturnHitArray(entry.Item2);

                // Blanking rather than removing keeps LateUpdate's indices stable.
                processingHits[i] = default;
            }
        }

        private static void ReturnHitArray(RaycastHit2D[] hits)
        {
            if (hits != null) HitPool.Return(hits, clearArray: false);
        }

        private static bool IsHitStillValid(Projectile proj, int generation)
        {
            // A hit is valid only if the projectile still exists, is active in the hierarchy and
            // has not been respawned since it was enqueued.
            return proj && proj.gameObject.activeInHierarchy && proj.SpawnGeneration == generation;
        }

        private static void RemoveHitsFromQueue(
            List<(Projectile, RaycastHit2D[], int, int, Vector2)> queue,
            Projectile proj,
            bool returnArrays)
        {
            // Walking backwards means RemoveAt never skips the following entry.
            for (int i = queue.Count - 1; i >= 0; i--)
            {
                var entry = queue[i];
                if (!ReferenceEquals(entry.Item1, proj)) continue;

                if (returnArrays) ReturnHitArray(entry.Item2);
                queue.RemoveAt(i);
            }
        }
    }
}
