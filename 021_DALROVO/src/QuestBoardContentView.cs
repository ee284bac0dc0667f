/*
 * Renders the quest board's two pages by reusing pooled entry objects instead of creating new ones
 * on every show. Each Show call first switches which page object is visible. It then hides every
 * pooled entry of that page and hands entries out in order through GetEntry, which instantiates a
 * new one only when the pool runs short. The main and commission pages keep separate pools and
 * counters, so filling one page leaves the other's instances alone. After filling, the page's
 * empty-state object is shown only if no entry was handed out, and its scroll view is moved back
 * to the top.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using UnityEngine.UI;

namespace DALROVO
{
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public sealed class QuestBoardContentView : MonoBehaviour
    {
        /// <summary>
        /// The cap is shared by both commission lists. Daily slots render first, so standing slots
        /// only get the room that is left: for example, 4 daily quests leave 2 places.
        /// </summary>
        private const int MaxCommissionEntries = 6;

        [SerializeField] private GameObject mainPage;
        [SerializeField] private GameObject commissionPage;
        [SerializeField] private Transform mainEntryContainer;
        [SerializeField] private Transform commissionEntryContainer;
        [SerializeField] private ScrollRect mainScrollRect;
        [SerializeField] private ScrollRect commissionScrollRect;
        [SerializeField] private QuestBoardEntry entryPrefab;
        [SerializeField] private GameObject mainEmptyState;
        [SerializeField] private GameObject commissionEmptyState;

        /// <summary>
        /// Pools only grow. Entries beyond the active count stay in the hierarchy, deactivated,
        /// until a later render needs them.
        /// </summary>
        private readonly List<QuestBoardEntry> mainPool = new List<QuestBoardEntry>();
        private readonly List<QuestBoardEntry> commissionPool = new List<QuestBoardEntry>();
        /// <summary>
        /// Counts the entries handed out in the current render. It is also the index of the next
        /// pool entry to reuse.
        /// </summary>
        private int mainActiveCount;
        private int commissionActiveCount;

        public void ShowMain(IReadOnlyList<POBQuestSnapshot> quests)
        {
            SetPageActive(main: true);
            // Must run before any GetEntry call, because it resets the counter that GetEntry uses
            // as its reuse index.
            BeginRender(mainPool, ref mainActiveCount);

            if (quests != null)
            {
                for (int i = 0; i < quests.Count; i++)
                    GetEntry(mainPool, ref mainActiveCount, mainEntryContainer).SetMainData(quests[i]);
            }

            EndRender(mainEmptyState, mainActiveCount);
            ResetScroll(mainScrollRect);
        }

        public void ShowCommissions(
            IReadOnlyList<QuestBoardSlot> dailySlots,
            IReadOnlyList<QuestBoardSlot> standingSlots)
        {
            SetPageActive(main: false);
            BeginRender(commissionPool, ref commissionActiveCount);

            // Rendering daily before standing fixes the display order and decides which slots the
            // cap cuts off.
            RenderSlots(dailySlots);
            RenderSlots(standingSlots);

            EndRender(commissionEmptyState, commissionActiveCount);
            ResetScroll(commissionScrollRect);
        }

        /// <summary>
        /// The counter is reset to zero, so this hides every entry of the chosen page and shows its
        /// empty state. It works on a local copy of the chosen counter and writes it back, so the
        /// field ends at zero.
        /// </summary>
        public void ShowEmpty(bool main = false)
        {
            SetPageActive(main);
            List<QuestBoardEntry> pool = main ? mainPool : commissionPool;
            int activeCount = main ? mainActiveCount : commissionActiveCount;
            BeginRender(pool, ref activeCount);
            EndRender(main ? mainEmptyState : commissionEmptyState, activeCount);

            if (main)
                mainActiveCount = activeCount;
            else
                commissionActiveCount = activeCount;
        }

        private void RenderSlots(IReadOnlyList<QuestBoardSlot> slots)
        {
            if (slots == null)
                return;

            for (int i = 0; i < slots.Count; i++)
            {
                // Checked before empty slots are skipped. Once six entries exist, the rest of this
                // list is ignored, and the standing call returns on its first slot.
                if (commissionActiveCount >= MaxCommissionEntries)
                    return;

                // Null slots and slots without a quest id are skipped without using up an entry.
                if (slots[i]?.HasQuest != true)
                    continue;

                GetEntry(commissionPool, ref commissionActiveCount, commissionEntryContainer)
                    .SetSlotData(slots[i]);
            }
        }

        private static void BeginRender(List<QuestBoardEntry> pool, ref int activeCount)
        {
            activeCount = 0;
            for (int i = 0; i < pool.Count; i++)
            {
                // Unity's bool check skips pooled entries whose objects have been destroyed.
                if (pool[i])
                    pool[i].gameObject.SetActive(false);
            }
        }

        private static void EndRender(GameObject emptyState, int activeCount)
        {
            if (emptyState)
                emptyState.SetActive(activeCount == 0);
        }

        private QuestBoardEntry GetEntry(
            List<QuestBoardEntry> pool,
            ref int activeCount,
            Transform container)
        {
            QuestBoardEntry entry;
            // Reuses pool[activeCount] while one exists. For example, with 3 pooled entries and a
            // count of 3, a fourth one is instantiated.
            if (activeCount < pool.Count)
            {
                entry = pool[activeCount];
            }
            else
            {
                // Falls back to this view's own transform when no container is assigned. Only new
                // instances pass through the font manager; reused ones keep what they got when
                // created.
                entry = Instantiate(entryPrefab, container ? container : transform);
                LocalizedUIFontManager.ApplyTo(entry.gameObject, null);
                pool.Add(entry);
            }

            activeCount += 1;
            entry.gameObject.SetActive(true);
            // Moving each handed-out entry to the end keeps the sibling order equal to the render
            // order.
            entry.transform.SetAsLastSibling();
            return entry;
        }

        private void SetPageActive(bool main)
        {
            if (mainPage)
                mainPage.SetActive(main);
            if (commissionPage)
                commissionPage.SetActive(!main);
        }

        private static void ResetScroll(ScrollRect scrollRect)
        {
            if (scrollRect)
                scrollRect.verticalNormalizedPosition = 1f;
        }
    }
}
