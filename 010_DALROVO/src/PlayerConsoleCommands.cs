/*
 * Defines developer console commands, registered through the Command attribute, that change the
 * player's stats, params, health, class and buffs and toggle the poise break state of active
 * cores. Stat changes are tagged with a source key so they can be removed together: GodMode uses
 * the string "Cheat" and AddStat uses a private object that ClearConsoleStats removes by. Most
 * commands reach the player through PersistentSingleton<Player>.Instance or the
 * ConsoleCommandUtilities helpers. Only AddPlayerParam, AddStat and ClearConsoleStats log a
 * warning and return when the player or its stats are missing. Class changes and buffs are applied
 * by raising events rather than by writing to components.
 */
using DALROVO.ModifierSystem;
using DALROVO.CoreSystem;
using DALROVO.AbilitySystem.EffectComponents;
using DALROVO.Utilities.Interfaces;
using QFSW.QC;
using QFSW.QC.Suggestors.Tags;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DALROVO
{
    internal static class PlayerConsoleCommands
    {
        /// <summary>
        /// Private identity object used as the source for param modifiers added from the console;
        /// code outside this class cannot pass the same reference.
        /// </summary>
        static readonly object PlayerParamConsoleSource = new object();
        /// <summary>
        /// Source key for AddStat modifiers, so ClearConsoleStats removes only those and leaves
        /// GodMode's "Cheat" modifiers in place.
        /// </summary>
        static readonly object PlayerStatConsoleSource = new object();

        [Command("GodMode", "Sets all Yue/UI COT resource stats such as health, stamina, shield, and qi to a huge value.")]
        static void GodMode([Suggestions] bool value = true, int statValue = 99999)
        {
            if (value)
            {
                // Modifiers are added before Heal runs, so the heal happens with the GodMode
                // modifiers already applied.
                var modifiers = CreateGodModeModifiers(statValue);

                ConsoleCommandUtilities.PlayerStats.AddStatModifier(modifiers, "Cheat");
                PersistentSingleton<Player>.Instance.Heal(false);
                Debug.Log($"[GodMode] Enabled. statValue={statValue}");
            }
            else
            {
                // Removes every modifier under the "Cheat" source, including any that other code
                // added with that same string.
                ConsoleCommandUtilities.PlayerStats.RemoveAllModifierFromSource("Cheat");
                Debug.Log("[GodMode] Disabled.");
            }
        }

        /// <summary>
        /// Returns a fresh dictionary with one PercentMult modifier of statValue for each of
        /// Health, Shield, BloodEnergy and Poise, so every call hands out new lists.
        /// </summary>
        internal static Dictionary<StatType, List<StatModifier>> CreateGodModeModifiers(int statValue)
        {
            return new Dictionary<StatType, List<StatModifier>>
            {
                {
                    StatType.Health,
                    new List<StatModifier> { new StatModifier(statValue, StatModType.PercentMult) }
                },
                {
                    StatType.Shield,
                    new List<StatModifier> { new StatModifier(statValue, StatModType.PercentMult) }
                },
                {
                    StatType.BloodEnergy,
                    new List<StatModifier> { new StatModifier(statValue, StatModType.PercentMult) }
                },
                {
                    StatType.Poise,
                    new List<StatModifier> { new StatModifier(statValue, StatModType.PercentMult) }
                }
            };
        }

        [Command]
        static void AddPlayerParam(PlayerParamType type, float value, PlayerParamModifierMode mode = PlayerParamModifierMode.PercentMult)
        {
            Player player = PersistentSingleton<Player>.Instance;
            if (!player)
            {
                Debug.LogWarning("[Console] Player not found.");
                return;
            }

            var playerParams = player.PlayerParams;
            if (playerParams == null)
            {
                Debug.LogWarning("[Console] PlayerParams not found.");
                return;
            }

            // The modifier is tagged with PlayerParamConsoleSource; the final argument 0 is passed
            // as is.
            playerParams.Add(new PlayerParamModifier(type, value, mode, 0), PlayerParamConsoleSource);
            Debug.Log($"[PlayerParam] Added {mode} modifier {value} to {type}.");
        }

        [Command]
        static void AddStat(StatType type, float value, StatModType mode = StatModType.PercentMult)
        {
            Player player = PersistentSingleton<Player>.Instance;
            if (!player)
            {
                Debug.LogWarning("[Console] Player not found.");
                return;
            }

            var stats = player.Stats;
            if (stats == null)
            {
                Debug.LogWarning("[Console] Player Stats not found.");
                return;
            }

            // Wraps the single modifier in the dictionary shape that AddStatModifier takes, so the
            // same path as GodMode is used.
            var modifiers = new Dictionary<StatType, List<StatModifier>>
            {
                {
                    type,
                    new List<StatModifier> { new StatModifier(value, mode) }
                }
            };
            stats.AddStatModifier(modifiers, PlayerStatConsoleSource);
            Debug.Log($"[Stat] Added {mode} modifier {value} to {type}.");
        }

        [Command]
        static void ClearConsoleStats()
        {
            Player player = PersistentSingleton<Player>.Instance;
            if (!player)
            {
                Debug.LogWarning("[Console] Player not found.");
                return;
            }

            var stats = player.Stats;
            if (stats == null)
            {
                Debug.LogWarning("[Console] Player Stats not found.");
                return;
            }

            // Only modifiers added under PlayerStatConsoleSource are removed; GodMode's "Cheat"
            // modifiers stay.
            stats.RemoveAllModifierFromSource(PlayerStatConsoleSource);
            Debug.Log("[Stat] Cleared console stat modifiers.");
        }

        [Command]
        static void HealYue()
        {
            Player player = PersistentSingleton<Player>.Instance;

            player.Heal(false);
            // The null-conditional skips the cooldown reset when the player has no SkillState.
            player.SkillState?.SkillHandler.ResetCoolDown();
        }

        [Command]
        static void KillYue()
        {
            Player player = PersistentSingleton<Player>.Instance;
            Core core = player.Core;
            var dmgReceiver = core.GetCoreComponent<DamageReceiver>();
            // The damage equals the full maximum health and uses DamageType.True. The data is
            // sent through the core's DamageReceiver and not written to the stat, so the normal
            // death handling runs.
            var damageData = new DamageData("ConsoleCode", null, core, DamageType.True, player.Stats.Health.MaxValue, 0f, 0f, 0f, null);

            dmgReceiver.Damage(damageData);
        }

        [Command]
        static void SetYueHealth(float value)
        {
            // Adds value to current health through IncreaseCurrent rather than assigning it; use
            // SetYueHealthExact for an exact value.
            ConsoleCommandUtilities.PlayerStats.IncreaseCurrent(StatType.Health, value, false);
        }

        [Command]
        static void SetYueHealthExact(float value, bool percent = false)
        {
            Player player = PersistentSingleton<Player>.Instance;
            var health = player.Stats.Health;
            // With percent true, value 50 and MaxValue 200 the target is 100; with percent false
            // the value is used as an absolute amount.
            float target = percent ? health.MaxValue * value / 100f : value;

            // Clamped to the range 0 to MaxValue, so 150 on a 100 maximum becomes 100 and a
            // negative value becomes 0.
            health.SetCurrent(Mathf.Clamp(target, 0, health.MaxValue));
            // The ratio is formatted with P0, so 100 of 200 logs as 50 %.
            Debug.Log($"[Yue] HP set to {health.CurrentValue:F0}/{health.MaxValue:F0} ({health.CurrentValue / health.MaxValue:P0})");
        }

        [Command("pob-change-class")]
        static void ChangeClass(PlayerClassType classType, ClassTier classTier,
            ClassChangeSource source = ClassChangeSource.Production,
            [POBConsoleId(POBConsoleIdKind.ClassPreviewProfile)] string previewProfile = "")
        {
            ClassSaveData data = PersistentSingleton<Player>.Instance.CurrentClassSaveData;
            // Copies ClassTiers into a new dictionary, or creates an empty one when it is null, so
            // SetData writes to a fresh instance instead of the one the save data held.
            data.ClassTiers = data.ClassTiers == null
                ? new Dictionary<PlayerClassType, ClassTier>()
                : new Dictionary<PlayerClassType, ClassTier>(data.ClassTiers);
            data.SetData(classType, classTier);
            // The class change takes effect through PlayerInitClassEvent on the player core rather
            // than by setting class state directly.
            PlayerInitClassEvent.Trigger(ConsoleCommandUtilities.PlayerCore, data);
        }

        [Command]
        static void AddBuff(BuffType buffType, int amount = 1)
        {
            var info = new BuffAbleInfo();
            // amount becomes the stack count of one buff entry, 1 by default.
            info.SetStacks(amount);

            var dict = new Dictionary<BuffType, BuffAbleInfo> { [buffType] = info };

            // The buff reaches the player through BuffEvent with the label "console" and the
            // player core as both the event target and the source in the tuple.
            BuffEvent.Trigger(ConsoleCommandUtilities.PlayerCore, ("console", ConsoleCommandUtilities.PlayerCore, dict));
        }


        [Command]
        public static void BreakAll(EntityType? type = null)
        {
            int broken = 0;

            // A null type means every entity type; the player is handled here through PlayerCore
            // before the active entity loop.
            if (type == null || type == EntityType.Player)
            {
                if (ConsoleCommandUtilities.PlayerCore.TryGetCoreComponent(out Stats playerStat))
                {
                    // Acts as a toggle: a broken core gets poise raised by its maximum stamina, an
                    // unbroken one loses that much, and only the latter counts toward broken.
                    if (playerStat.IsBreak)
                    {
                        playerStat.IncreaseCurrent(StatType.Poise, playerStat.Stamina.MaxValue, false);
                    }
                    else
                    {
                        playerStat.DecreaseCurrent(StatType.Poise, playerStat.Stamina.MaxValue);
                        broken++;
                    }

                }
            }

            // Iterates lists copied with ToList, so the loops do not enumerate the live
            // CoreManager collections directly while poise changes are applied.
            foreach (var entityGroup in CoreManager.ActiveEntities.Values.ToList())
            {
                foreach (var kvp in entityGroup.ToList())
                {
                    // Skips entity groups whose key differs from the requested type; with no type
                    // every group is processed.
                    if (type != null && kvp.Key != type)
                        continue;

                    foreach (var core in kvp.Value.ToList())
                    {
                        if (core.TryGetCoreComponent(out Stats stats))
                        {
                            if (stats.IsBreak)
                            {
                                stats.IncreaseCurrent(StatType.Poise, stats.Stamina.MaxValue, false);
                            }
                            else
                            {
                                stats.DecreaseCurrent(StatType.Poise, stats.Stamina.MaxValue);
                                broken++;
                            }
                        }
                    }
                }
            }

            // The log reads "all" when no type was given, otherwise the type name, and the count
            // covers only newly broken cores.
            string targetStr = type.HasValue ? type.Value.ToString() : "all";
            Debug.Log($"Broke poise of {broken} {targetStr} cores.");
        }
    }
}
