using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DALROVO;
using DALROVO.CoreSystem;
using DALROVO.Item;
using UnityEngine;
using Xunit;

namespace Tests
{
    // The talent tree as the talent panel drives it: AddTalentEvent / RemoveTalentEvent on the player's core.
    public class TalentTests
    {
        private static T Set<T>(T target, string property, object value)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var field = type.GetField("<" + property + ">k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance);
                if (field == null) continue;
                field.SetValue(target, value);
                return target;
            }
            throw new System.MissingFieldException(property);
        }

        private static TalentDataSO Talent(string id, int maxStacks, params TalentDataSO[] prerequisites)
        {
            var talent = ScriptableObject.CreateInstance<TalentDataSO>();
            Set(talent, "ID", id);
            Set(talent, "MaxStacks", maxStacks);
            Set(talent, "PrerequisiteTalents", prerequisites);
            return Set(talent, "ResourcesCost", new Dictionary<ResourceType, int> { [ResourceType.BloodSample] = 10 });
        }

        private static Core Hero()
        {
            var root = new GameObject("Hero");
            var body = new GameObject("Core");
            body.transform.SetParent(root.transform);
            body.SetActive(false);
            var core = body.AddComponent<Core>();
            body.AddComponent<Stats>();
            body.SetActive(true);
            return core;
        }

        [Fact]
        public void TalentsOpenAlongTheTreeRefundWhatHungOnALostRootAndLoadBackClamped()
        {
            DialogueTests.InFreshDataFolder(() =>
            {
                ScriptableObject.CreateInstance<CoreCompConfig>().InitializeCurrent();
                ScriptableObject.CreateInstance<TalentConfig>().InitializeCurrent();
                var byId = (Dictionary<string, TalentDataSO>)typeof(POBAssets).GetField("talentById", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                var saved = new Dictionary<string, TalentDataSO>(byId);
                var root = Talent("T_ROOT", 2);
                var other = Talent("T_OTHER", 1);
                var branch = Talent("T_BRANCH", 1, root, root);
                var leaf = Talent("T_LEAF", 3, branch);
                var fork = Talent("T_FORK", 1, root, other);
                byId.Clear();
                foreach (var talent in new[] { root, other, branch, leaf, fork }) byId[talent.ID] = talent;
                var hero = Hero();
                var resources = InventoryFactory.Create<ResourceInventory>(hero);
                var talents = InventoryFactory.Create<TalentInventory>(hero);
                void Add(TalentDataSO t) => SubjectEvent<AddTalentEvent, Core, TalentDataSO>.Trigger(hero, t);
                void Remove(TalentDataSO t) => SubjectEvent<RemoveTalentEvent, Core, TalentDataSO>.Trigger(hero, t);
                int Stacks(TalentDataSO t) => talents.CurrentTalentStatus[t].Stacks;
                bool[] Unlocked() => new[] { root, other, branch, leaf, fork }.Select(t => talents.CurrentTalentStatus[t].IsUnlocked).ToArray();
                try
                {
                    Assert.Equal(new[] { true, true, false, false, false }, Unlocked());
                    Add(leaf);
                    Add(root);
                    Add(branch);
                    Add(leaf);
                    Add(leaf);
                    Add(root);
                    Add(root);
                    Add(other);
                    Assert.Equal(new[] { 2, 1, 1, 2, 0 }, new[] { root, other, branch, leaf, fork }.Select(Stacks));
                    Assert.Equal(new[] { true, true, true, true, true }, Unlocked());
                    Assert.Equal(new Dictionary<string, int> { ["T_ROOT"] = 2, ["T_OTHER"] = 1, ["T_BRANCH"] = 1, ["T_LEAF"] = 2 }, talents.BuildSaveData());

                    // Removing a stack refunds it; losing the root's last stack drops the branch hanging on it, refunded,
                    // while the fork stays open through its other prerequisite.
                    Remove(root);
                    Assert.Equal(10, resources.CurrentResources[ResourceType.BloodSample]);
                    Remove(root);
                    Assert.Equal(50, resources.CurrentResources[ResourceType.BloodSample]);
                    Assert.Equal(new[] { 0, 1, 0, 0, 0 }, new[] { root, other, branch, leaf, fork }.Select(Stacks));
                    Assert.Equal(new[] { true, true, false, false, true }, Unlocked());
                    Remove(branch);
                    Assert.Equal(50, resources.CurrentResources[ResourceType.BloodSample]);

                    talents.ResetAll(refund: true);
                    Assert.Equal(60, resources.CurrentResources[ResourceType.BloodSample]);
                    Assert.Empty(talents.BuildSaveData());

                    // A save is read back clamped to each talent's stacks; talents cut off from the roots are dropped unpaid.
                    SaveUtilities.AddPermKeyAndFlush(SaveUtilities.TalentsKey, new Dictionary<string, int> { ["T_ROOT"] = 9, ["T_LEAF"] = 2, ["T_FORK"] = 1, ["T_GONE"] = 1 });
                    talents.ReloadFromSave();
                    Assert.Equal(new[] { 2, 0, 0, 0, 1 }, new[] { root, other, branch, leaf, fork }.Select(Stacks));
                    Assert.Equal(new[] { true, true, true, false, true }, Unlocked());
                    Assert.Equal(60, resources.CurrentResources[ResourceType.BloodSample]);
                }
                finally
                {
                    talents.Remove();
                    resources.Remove();
                    byId.Clear();
                    foreach (var pair in saved) byId[pair.Key] = pair.Value;
                }
            });
        }
    }
}
