/*
 * Drives the talent tree through the add and remove events a talent panel raises on a hero's core.
 * The game's talent lookup is emptied and filled with a five-talent tree, and restored in finally.
 * The test checks which talents open as prerequisites gain stacks. It checks which stacks and
 * blood samples come back when the root loses its stacks and when everything is reset. It also
 * checks how a saved map of ids to stacks is read back.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DALROVO;
using DALROVO.CoreSystem;
using DALROVO.Item;
using UnityEngine;
using Xunit;
using static Tests.DialogueTests;

namespace Tests
{
    // The talent tree as the talent panel drives it: AddTalentEvent / RemoveTalentEvent on the player's core.
    public class TalentTests
    {
        /// <summary>
        /// Sets private fields on a fresh talent asset, giving each talent a price of 10 blood
        /// samples. The refunds below come back at 10 per stack held.
        /// </summary>
        private static TalentDataSO Talent(string id, int maxStacks, params TalentDataSO[] prerequisites)
        {
            var talent = Set(Set(Set(ScriptableObject.CreateInstance<TalentDataSO>(), "ID", id), "MaxStacks", maxStacks), "PrerequisiteTalents", prerequisites);
            return Set(talent, "ResourcesCost", new Dictionary<ResourceType, int> { [ResourceType.BloodSample] = 10 });
        }

        [Fact]
        public void TalentsOpenAlongTheTreeRefundWhatHungOnALostRootAndLoadBackClamped()
        {
            InFreshDataFolder(() =>
            {
                ScriptableObject.CreateInstance<CoreCompConfig>().InitializeCurrent();
                ScriptableObject.CreateInstance<TalentConfig>().InitializeCurrent();
                // The lookup is a private static field, so it is read by reflection, and its
                // entries are copied for the finally block to put back.
                var byId = (Dictionary<string, TalentDataSO>)typeof(POBAssets).GetField("talentById", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                var saved = byId.ToList();
                var root = Talent("T_ROOT", 2);
                var gift = ScriptableObject.CreateInstance<DALROVO.AbilitySystem.AbilityDataSO>();
                root.AbilityData.Add(gift);
                var other = Talent("T_OTHER", 1);
                // The branch lists the root twice, and the fork hangs on either the root or the
                // other talent.
                var branch = Talent("T_BRANCH", 1, root, root);
                var leaf = Talent("T_LEAF", 3, branch);
                var fork = Talent("T_FORK", 1, root, other);
                var all = new[] { root, other, branch, leaf, fork };
                byId.Clear();
                foreach (var talent in all) byId[talent.ID] = talent;
                var body = new GameObject("Core");
                body.transform.SetParent(new GameObject("Hero").transform);
                var hero = body.AddComponent<Core>();
                body.AddComponent<Stats>();
                var resources = InventoryFactory.Create<ResourceInventory>(hero);
                var talents = InventoryFactory.Create<TalentInventory>(hero);
                void Add(params TalentDataSO[] list) { foreach (var t in list) SubjectEvent<AddTalentEvent, Core, TalentDataSO>.Trigger(hero, t); }
                void Remove(TalentDataSO t) => SubjectEvent<RemoveTalentEvent, Core, TalentDataSO>.Trigger(hero, t);
                int[] Stacks() => all.Select(t => talents.CurrentTalentStatus[t].Stacks).ToArray();
                bool[] Unlocked() => all.Select(t => talents.CurrentTalentStatus[t].IsUnlocked).ToArray();
                int Blood() => resources.CurrentResources[ResourceType.BloodSample];
                try
                {
                    // Only the two talents with no prerequisites start unlocked.
                    Assert.Equal(new[] { true, true, false, false, false }, Unlocked());
                    // Traced in order: leaf is refused while locked, then root takes 1, branch 1,
                    // leaf 1 and 2, and root 2. The third root is refused at its cap of 2, and
                    // other takes 1. Fork is never added.
                    Add(leaf, root, branch, leaf, leaf, root, root, other);
                    Assert.Equal(new[] { 2, 1, 1, 2, 0 }, Stacks());
                    Assert.Equal(new[] { true, true, true, true, true }, Unlocked());
                    // Only talents holding stacks are saved, so the fork at 0 is left out.
                    Assert.Equal(new Dictionary<string, int> { ["T_ROOT"] = 2, ["T_OTHER"] = 1, ["T_BRANCH"] = 1, ["T_LEAF"] = 2 }, talents.BuildSaveData());

                    // Losing the root's last stack drops and refunds what hung on it; the fork stays open through its other prerequisite.
                    Remove(root);
                    // The first root removal refunds that one stack: 10.
                    Assert.Equal(10, Blood());
                    Assert.True(talents.AbilityData.TryGetValue(root, out var kept) && kept.ContainsKey(gift));   // the stack left keeps the root's ability
                    Remove(root);
                    // 10 + 40: one root stack, the branch's one and the leaf's two are refunded
                    // together.
                    Assert.Equal(50, Blood());
                    Assert.Equal(new[] { 0, 1, 0, 0, 0 }, Stacks());
                    Assert.Equal(new[] { true, true, false, false, true }, Unlocked());
                    talents.ResetAll(refund: true);
                    // Reset refunds the other talent's single stack: 50 + 10.
                    Assert.Equal(60, Blood());

                    // A save reads back clamped; talents cut off from the roots are dropped unpaid.
                    SaveUtilities.AddPermKeyAndFlush(SaveUtilities.TalentsKey, new Dictionary<string, int> { ["T_ROOT"] = 9, ["T_LEAF"] = 2, ["T_FORK"] = 1, ["T_GONE"] = 1 });
                    talents.ReloadFromSave();
                    // The root's 9 is clamped to its cap of 2. The leaf is dropped because the
                    // branch has no stacks. The fork keeps its 1, and the unknown T_GONE is
                    // skipped.
                    Assert.Equal(new[] { 2, 0, 0, 0, 1 }, Stacks());
                    Assert.Equal(new[] { true, true, true, false, true }, Unlocked());
                    // Reading a save neither charges nor refunds, so the blood count stays at 60.
                    Assert.Equal(60, Blood());
                }
                finally
                {
                    // Removing both inventories and restoring the lookup keep this tree out of
                    // later tests.
                    talents.Remove();
                    resources.Remove();
                    byId.Clear();
                    foreach (var pair in saved) byId[pair.Key] = pair.Value;
                }
            });
        }
    }
}
