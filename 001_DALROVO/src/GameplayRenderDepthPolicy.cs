/*
 * Gives each live gameplay root its own z value from a ring of 50 depth slots, and lets callers
 * take over a root's z themselves. All methods share static state: a use count per slot, a map
 * from root to its slot, a set of caller-owned roots and a cursor where the next slot search
 * starts. AssignLiveDepth takes a slot on first sight of a root and reuses it afterwards.
 * ReleaseLiveDepth gives the slot back. RestoreWorldDepth releases the slot and marks the root
 * caller-owned, so AssignLiveDepth skips it until ReleaseLiveDepth clears the mark. Only
 * position.z is ever written; x and y are kept as read.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// 只负责 z 轴最终帧显示深度，不接管任何 Position/localPosition 写入。
    /// </summary>
    public static class GameplayRenderDepthPolicy
    {
        public const float PlayerDepth = 0f;
        public const float MinimumLiveDepth = 0.025f;
        public const float MaximumLiveDepth = 1.25f;
        public const float MaximumGameplayDepth = 1.5f;
        public const float CorpseDepthJitter = 0.25f;
        /// <summary>
        /// The step equals the minimum depth, so slot 0 sits at 0.025 and slot 49 at 50 × 0.025 =
        /// 1.25, which is exactly MaximumLiveDepth.
        /// </summary>
        public const float LiveDepthStep = MinimumLiveDepth;
        public const int LiveDepthSlotCount = 50;

        /// <summary>
        /// Counts can go above one when every slot is taken, because extra roots then share the
        /// least-used slot.
        /// </summary>
        private static readonly int[] LiveDepthSlotUseCounts = new int[LiveDepthSlotCount];
        private static readonly Dictionary<Transform, int> LiveDepthSlotsByRoot = new Dictionary<Transform, int>();
        /// <summary>
        /// Roots whose z was set through RestoreWorldDepth; AssignLiveDepth returns early for them.
        /// </summary>
        private static readonly HashSet<Transform> CallerOwnedDepthRoots = new HashSet<Transform>();
        private static int nextLiveDepthSlot;

        /// <summary>
        /// Runs at subsystem registration so these static collections start empty for each play
        /// session, even when statics would otherwise keep values from an earlier one.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        internal static void ResetRuntimeState()
        {
            Array.Clear(LiveDepthSlotUseCounts, 0, LiveDepthSlotUseCounts.Length);
            LiveDepthSlotsByRoot.Clear();
            CallerOwnedDepthRoots.Clear();
            nextLiveDepthSlot = 0;
        }

        internal static void AssignLiveDepth(Transform root)
        {
            // Unity's bool conversion on a Transform is also false for a destroyed object, so
            // destroyed roots are skipped as well as null ones.
            if (!root || CallerOwnedDepthRoots.Contains(root))
            {
                return;
            }

            // A root already in the map keeps its slot, so repeated calls rewrite the same z and
            // do not change any use count.
            if (!LiveDepthSlotsByRoot.TryGetValue(root, out int slot))
            {
                slot = AcquireLiveDepthSlot();
                LiveDepthSlotsByRoot.Add(root, slot);
            }

            Vector3 position = root.position;
            position.z = GetLiveDepth(slot);
            root.position = position;
        }

        internal static void ReleaseLiveDepth(Transform root)
        {
            if (!root)
            {
                return;
            }

            // The caller-owned mark is cleared even when the root holds no slot, which puts the
            // root back under AssignLiveDepth.
            CallerOwnedDepthRoots.Remove(root);
            // With no slot recorded there is nothing to decrement, so a second release of the same
            // root has no further effect.
            if (!LiveDepthSlotsByRoot.Remove(root, out int slot))
            {
                return;
            }

            ReleaseLiveDepthSlot(slot);
        }

        public static void RestoreWorldDepth(Transform root, float worldDepth)
        {
            if (!root)
            {
                return;
            }

            // Releasing first drops any held slot and clears an old caller-owned mark before the
            // root is marked again, so its slot count is not left raised.
            ReleaseLiveDepth(root);
            CallerOwnedDepthRoots.Add(root);
            Vector3 position = root.position;
            position.z = worldDepth;
            root.position = position;
        }

        internal static int AcquireLiveDepthSlot()
        {
            // Stays the cursor position only if the loop picks nothing; with int.MaxValue as the
            // starting best, the first slot checked is always taken as a candidate.
            int selectedSlot = nextLiveDepthSlot;
            int leastUsedCount = int.MaxValue;

            for (int offset = 0; offset < LiveDepthSlotCount; offset++)
            {
                // The search wraps around the ring, e.g. with the cursor at 48 it checks 48, 49,
                // 0, 1, … up to 47.
                int candidateSlot = (nextLiveDepthSlot + offset) % LiveDepthSlotCount;
                int candidateUseCount = LiveDepthSlotUseCounts[candidateSlot];
                // An unused slot ends the search at once, so free slots are handed out in ring
                // order from the cursor.
                if (candidateUseCount == 0)
                {
                    selectedSlot = candidateSlot;
                    break;
                }

                // The first scan is in distance order, so a strictly smaller
                // count is the nearest possible lowest-count slot. When every
                // slot is occupied, that spreads extra roots across all bands.
                if (candidateUseCount < leastUsedCount)
                {
                    selectedSlot = candidateSlot;
                    leastUsedCount = candidateUseCount;
                }
            }

            LiveDepthSlotUseCounts[selectedSlot]++;
            // Moving the cursor past the chosen slot gives consecutive new roots consecutive
            // slots, e.g. slot 3 leads the next search to start at 4, and slot 49 wraps it to 0.
            nextLiveDepthSlot = (selectedSlot + 1) % LiveDepthSlotCount;
            return selectedSlot;
        }

        internal static void ReleaseLiveDepthSlot(int slot)
        {
            // Out-of-range slots are ignored rather than throwing.
            if (slot < 0 || slot >= LiveDepthSlotCount)
            {
                return;
            }

            // The count never drops below zero, even when the same slot is released more often
            // than it was acquired.
            if (LiveDepthSlotUseCounts[slot] > 0)
            {
                LiveDepthSlotUseCounts[slot]--;
            }
        }

        public static float GetLiveDepth(int slot)
        {
            int safeSlot = Mathf.Clamp(slot, 0, LiveDepthSlotCount - 1);
            // Slot 0 gives 0.025 and slot 49 gives 1.25; an input of -5 clamps to slot 0 and 80
            // clamps to slot 49, so the result always stays in [0.025, 1.25].
            return Mathf.Min(MaximumLiveDepth, (safeSlot + 1) * LiveDepthStep);
        }

        public static float ResolveCorpseDepth(float sourceDepth, float signedJitter)
        {
            float safeSourceDepth = Mathf.Clamp(sourceDepth, 0f, MaximumLiveDepth);
            float safeJitter = Mathf.Clamp(signedJitter, -CorpseDepthJitter, CorpseDepthJitter);
            // Example: source 1.25 with jitter 0.4 clamps the jitter to 0.25, giving 1.5. Source 0
            // with jitter -0.25 gives -0.25, which the final clamp raises to 0.025.
            return Mathf.Clamp(safeSourceDepth + safeJitter, LiveDepthStep, MaximumGameplayDepth);
        }

        public static Vector3 PreserveDepth(Vector3 destination, float currentDepth)
        {
            // Keeps the caller's x and y and clamps only z into [0, 1.5], e.g. a current depth of
            // -1 becomes 0.
            destination.z = Mathf.Clamp(currentDepth, PlayerDepth, MaximumGameplayDepth);
            return destination;
        }
    }
}
