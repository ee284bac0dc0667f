/*
 * Checks NPCManager's affection bookkeeping and KeepsakeGroupResolver's grouping of keepsakes by
 * affection tier and unlock rule. Each test runs in a fresh save folder. The resolver reads
 * affection from NPCManager and talent stacks from a local counter, so changing either between
 * calls shows how the groups respond.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DALROVO;
using TelnoLio.Quest;
using UnityEngine;
using Xunit;

namespace Tests
{
    // NPC affection (NPCManager) and the keepsake groups and relationship tiers it opens.
    public class DialogueTests
    {
        // Boots the game on a fresh save folder, and on the old one afterwards (shared by the meta tests).
        internal static void InFreshDataFolder(Action body) => SaveTests.InFreshDataFolder(_ => body());

        // Sets a serialized field or auto-property as the editor does.
        internal static T Set<T>(T target, string name, object value) => EntityTests.Set(target, (name, value));

        /// <summary>
        /// A keepsake with only an id and the affection it needs, which places it in a relationship
        /// tier.
        /// </summary>
        private static KeepsakeDataSO Keepsake(string id, int relationship) =>
            Set(Set(ScriptableObject.CreateInstance<KeepsakeDataSO>(), "ID", id), "RequiredRelationship", relationship);

        [Fact]
        public void AffectionIsClampedAnnouncedAndKeptWithItsSlot()
        {
            InFreshDataFolder(() =>
            {
                var npcs = new GameObject("NPCs").AddComponent<NPCManager>();
                var changed = new List<string>();
                npcs.OnRelationshipChange += changed.Add;
                // Affection adds up and is clamped: 995 plus 10 becomes 999, and -2000 becomes
                // -999.
                npcs.ChangeRelationship("Mira", 995);
                npcs.ChangeRelationship("Mira", 10);
                npcs.ChangeRelationship("Kai", -2000);
                // An empty NPC name is ignored and raises no event, which is why four calls leave
                // three names.
                npcs.ChangeRelationship("", 5);
                Assert.Equal(new[] { "Mira", "Mira", "Kai" }, changed);
                Assert.Equal((999, -999), (npcs.NPCRelationship["Mira"], npcs.NPCRelationship["Kai"]));

                // Readers sync to the slot in use, as the keepsake inventory does.
                Assert.True(SaveUtilities.SwitchSlot(2));
                // Syncing after each switch shows the slots apart: slot 2 starts empty and takes
                // its own 3, and switching back finds slot 1's 999 untouched.
                npcs.EnsureSlotSynchronizedForRead();
                Assert.Empty(npcs.NPCRelationship);
                npcs.ChangeRelationship("Mira", 3);
                Assert.True(SaveUtilities.SwitchSlot(1));
                npcs.EnsureSlotSynchronizedForRead();
                Assert.Equal(999, npcs.NPCRelationship["Mira"]);
            });
        }

        [Fact]
        public void KeepsakeGroupsFollowAffectionTiersAndTheirUnlockRules()
        {
            InFreshDataFolder(() =>
            {
                var config = ScriptableObject.CreateInstance<DialogueConfig>();
                KeepsakeDataSO fang = Keepsake("fang", 0), idol = Keepsake("idol", 5), crown = Keepsake("crown", 10), fan = Keepsake("fan", 5);
                // The relationship list holds a null that does not disturb the tiers. The Summer
                // and Tech names carry stray spaces that the resolver trims, as the keys and the
                // exact "T_SPARK" lookup show. Empty holds only a null.
                config.KeepsakeInfos.Add(new KeepsakeConfig("Mira", new[] { crown, null, fang, idol }, new[]
                {
                    new KeepsakeGroup(" Summer ", new[] { fan }, new QuestUnlockRequirement(QuestUnlockMode.QuestState, " meta_summer ", QuestState.Inactive)),
                    new KeepsakeGroup("Tech", new[] { Keepsake("gear", 0) }, QuestUnlockRequirement.TalentOwned(" T_SPARK ")),
                    new KeepsakeGroup("Soon", new[] { Keepsake("wip", 0) }, QuestUnlockRequirement.InProduction),
                    new KeepsakeGroup("Empty", new KeepsakeDataSO[] { null }),
                }));
                var npcs = new GameObject("NPCs").AddComponent<NPCManager>();
                var quests = new GameObject("Quests").AddComponent<QuestManager>();
                var summer = ScriptableObject.CreateInstance<QuestConfigSO>();
                summer.questId = "meta_summer";
                quests.RegisterConfig(summer);
                int spark = 0;
                // As the keepsake panel resolves them: affection from NPCManager, talent stacks from the inventory.
                List<ResolvedKeepsakeGroup> Resolve() => KeepsakeGroupResolver.ResolveAll(config,
                    actor => npcs.NPCRelationship.GetValueOrDefault(actor, 0), id => id == "T_SPARK" ? spark : 0);

                // At 7 the highest tier met is idol (5) and the next is crown (10). Fan also needs
                // 5, so it is Summer's relationship keepsake, but the locked group has no current
                // one.
                npcs.ChangeRelationship("Mira", 7, false);
                var groups = Resolve();
                // The relationship group comes first, then the configured groups in order; Empty
                // yields no group because it holds no keepsake.
                Assert.Equal(new[] { "Mira::crown", "Mira::Summer", "Mira::Tech", "Mira::Soon" }, groups.Select(g => g.GroupKey));
                Assert.Equal((idol, crown), (groups[0].CurrentKeepsake, groups[0].NextRelationshipKeepsake));
                Assert.Equal((fan, null), (groups[1].RelationshipKeepsake, groups[1].CurrentKeepsake));
                Assert.Equal(new[] { true, false, false, false }, groups.Select(g => g.CanEquip));

                // The quest opens its group once submitted, the talent once owned; work in production never does.
                quests.AcceptQuest("meta_summer");
                Assert.False(Resolve()[1].GroupUnlocked);
                quests.SubmitQuest("meta_summer");
                spark = 1;
                // 7 plus 3 reaches crown's 10, the last tier, so there is no next keepsake.
                npcs.ChangeRelationship("Mira", 3, false);
                groups = Resolve();
                Assert.Equal((crown, null), (groups[0].CurrentKeepsake, groups[0].NextRelationshipKeepsake));
                Assert.Equal(new[] { true, true, true, false }, groups.Select(g => g.CanEquip));
                // The lookup trims the key too, and at affection 5 the Summer group's fan counts
                // as current.
                Assert.True(KeepsakeGroupResolver.TryFindGroup(config, " Mira::Summer ", actor => 5, out var found));
                Assert.Same(fan, found.CurrentKeepsake);
            });
        }
    }
}
