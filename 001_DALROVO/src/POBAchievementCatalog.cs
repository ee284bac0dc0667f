/*
 * Static list of every achievement definition, with lookups by id, by boss entity name and by
 * special achievement type. The definitions are built once in declaration order, which also fixes
 * each one's sort order, and are then indexed by id for TryGetDefinition and IsKnownCanonicalId.
 * Event achievements share the RouteEvent channel with a target of 1, while counter achievements
 * carry their own event id and a target count. Every id returned by the boss and special-type
 * lookups is also an entry in the list, and some special types also have a numeric threshold.
 */
using System;
using System.Collections.Generic;
using TelnoLio.Achievement;

namespace DALROVO
{
    public static class POBAchievementCatalog
    {
        /// <summary>
        /// Shared event id for every Event-kind definition; Counter definitions use the more
        /// specific event ids declared below it.
        /// </summary>
        public const string RouteEvent = "POB.Achieve";
        public const string CoinSpentEvent = "Coin.Spent";
        public const string EnemyKilledEvent = "Enemy.Killed";
        public const string CollectionWeaponEvent = "Collection.Weapon";
        public const string CollectionCardEvent = "Collection.Card";
        public const string CollectionRelicEvent = "Collection.Relic";
        public const string DodgePerfectEvent = "Dodge.Perfect";
        public const string DrinkTastedEvent = "Drink.Tasted";

        /// <summary>
        /// Named ids for use from other code; each one matches an entry in All.
        /// </summary>
        public const string NewMoon = "ACH_NEW_MOON";
        public const string CoinZero = "ACH_COINZERO";
        public const string PerfectBattleBoss = "ACH_PERFECTBATTLE_BOSS_0";
        public const string OneHpBattleBoss = "ACH_1HPBATTLE_0";

        /// <summary>
        /// Order matters here. Each Event or Counter call takes the next sort order, so an entry's
        /// SortOrder equals its index in this array, starting at 0. This field must stay above
        /// ById, because static initializers run in text order and BuildById reads All.
        /// </summary>
        static readonly POBAchievementDefinition[] All =
        {
            Event("ACH_YING", AchievementCategory.Combat),
            Event("ACH_TSUKUYOMI", AchievementCategory.Combat),
            Event("ACH_V", AchievementCategory.Combat),
            Event("ACH_ANNAS_BOSS", AchievementCategory.Combat),
            Event("ACH_MAIKO_BOSS", AchievementCategory.Combat),
            Event("ACH_TERESA_BOSS", AchievementCategory.Combat),
            Event("ACH_LIN_BOSS", AchievementCategory.Combat),
            Event("ACH_P_BOSS", AchievementCategory.Combat),
            Event("ACH_SIFU_BOSS", AchievementCategory.Combat),
            Event("ACH_AOI_BOSS", AchievementCategory.Combat),
            Event("ACH_GM_BOSS", AchievementCategory.Combat),

            Counter("ACH_COIN_1", CoinSpentEvent, 10000, AchievementCategory.Progress),
            Counter("ACH_COIN_2", CoinSpentEvent, 100000, AchievementCategory.Progress),
            Counter("ACH_COIN_3", CoinSpentEvent, 1000000, AchievementCategory.Progress),
            Counter("ACH_COIN_4", CoinSpentEvent, 10000000, AchievementCategory.Progress),
            Counter("ACH_KILL_1", EnemyKilledEvent, 5000, AchievementCategory.Combat),
            Counter("ACH_KILL_2", EnemyKilledEvent, 10000, AchievementCategory.Combat),
            Counter("ACH_WEAPON_1", CollectionWeaponEvent, 50, AchievementCategory.Progress),
            Counter("ACH_CARD_1", CollectionCardEvent, 100, AchievementCategory.Progress),
            Counter("ACH_CARD_2", CollectionCardEvent, 200, AchievementCategory.Progress),
            Counter("ACH_CARD_3", CollectionCardEvent, 300, AchievementCategory.Progress),
            Counter("ACH_RELIC_1", CollectionRelicEvent, 20, AchievementCategory.Progress),
            Counter("ACH_RELIC_2", CollectionRelicEvent, 50, AchievementCategory.Progress),
            Counter("ACH_RELIC_3", CollectionRelicEvent, 80, AchievementCategory.Progress),
            Counter("ACH_DODGE_MASTER", DodgePerfectEvent, 500, AchievementCategory.Combat),
            Counter("ACH_DRINK_1", DrinkTastedEvent, 30, AchievementCategory.Progress),

            Event("ACH_KEEPSAKE_1", AchievementCategory.Progress),
            Event("ACH_KEEPSAKE_2", AchievementCategory.Progress),
            Event("ACH_KEEPSAKE_3", AchievementCategory.Progress),
            Event("ACH_PB_1", AchievementCategory.Challenge),
            Event("ACH_PB_2", AchievementCategory.Challenge),
            Event("ACH_PB_3", AchievementCategory.Challenge),
            Event("ACH_PB_4", AchievementCategory.Challenge),
            Event("ACH_PB_5", AchievementCategory.Challenge),
            Event("ACH_PB_6", AchievementCategory.Challenge),
            Event("ACH_NORMAL_CLEAR", AchievementCategory.Challenge),
            Event("ACH_TOWER_10", AchievementCategory.Challenge),
            Event("ACH_TOWER_CLEAR", AchievementCategory.Challenge),
            Event("ACH_ENDLESS_CLEAR", AchievementCategory.Challenge),
            Event("ACH_ENTER_HOTSPRING", AchievementCategory.Challenge),
            Event("ACH_ENTER_BAR", AchievementCategory.Challenge),
            Event("ACH_ENTER_PARKOUR", AchievementCategory.Challenge),
            Event("ACH_UNLOCK_CATBAR", AchievementCategory.Challenge),
            Event("ACH_PACHINKO_JACKPOT", AchievementCategory.Gacha),
            Event("ACH_GACHA_LAST_PRIZE", AchievementCategory.Gacha),
            Event("ACH_WEEKLY", AchievementCategory.Challenge),
            Event("ACH_CLASS_TIER2", AchievementCategory.Progress),
            Event("ACH_NIRVANA", AchievementCategory.Progress),
            Event("ACH_ONE_PUNCH", AchievementCategory.Combat),
            Event("ACH_NEW_MOON", AchievementCategory.Gacha),
            Event("ACH_COINZERO", AchievementCategory.Challenge),
            Event("ACH_PERFECTBATTLE_BOSS_0", AchievementCategory.Combat),
            Event("ACH_1HPBATTLE_0", AchievementCategory.Combat),
            Event("ACH_EXTRA_1", AchievementCategory.Challenge),
            Event("ACH_EXTRA_2", AchievementCategory.Challenge),
            Event("ACH_EXTRA_3", AchievementCategory.Challenge),
            Event("ACH_LIN_COINPURSE", AchievementCategory.Combat),
            Event("ACH_SLIDE_KILL", AchievementCategory.Combat),
            Event("ACH_NOCARD_CLEAR", AchievementCategory.Challenge),
            Event("ACH_NOWEAPON_CLEAR", AchievementCategory.Challenge),
            Event("ACH_IMMOVABLE", AchievementCategory.Combat),
            Event("ACH_GUARANTEED_CRIT", AchievementCategory.Combat),
            Event("ACH_ENDLESS_1", AchievementCategory.Challenge),
            Event("ACH_ENDLESS_2", AchievementCategory.Challenge),
            Event("ACH_ENDLESS_3", AchievementCategory.Challenge),
            Event("ACH_OVERLOAD", AchievementCategory.Progress),
            Event("ACH_BREAKTHROUGH", AchievementCategory.Combat),
            Event("ACH_BLOOD_TRANSFUSION", AchievementCategory.Combat),
            Event("ACH_HUMAN_WAVE", AchievementCategory.Combat),
            Event("ACH_FORGE_APPRENTICE", AchievementCategory.Crafting),
            Event("ACH_FORGE_MASTER", AchievementCategory.Crafting)
        };

        /// <summary>
        /// Built from All when the type initializes, using ordinal keys; if two definitions shared
        /// an id, the later one would replace the earlier.
        /// </summary>
        static readonly Dictionary<string, POBAchievementDefinition> ById = BuildById();
        /// <summary>
        /// Keys must match exactly, since comparison is ordinal and case-sensitive;
        /// "Formal_Tsukuyomi_boss" would not match "Formal_Tsukuyomi_Boss".
        /// </summary>
        static readonly Dictionary<string, string> BossByEntity = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Formal_Ying_Boss"] = "ACH_YING",
            ["Formal_Tsukuyomi_boss"] = "ACH_TSUKUYOMI",
            ["Formal_V_Boss"] = "ACH_V",
            ["Formal_ANNAs_Boss"] = "ACH_ANNAS_BOSS",
            ["Formal_Maiko"] = "ACH_MAIKO_BOSS",
            ["Formal_Teresa_Knights_Boss"] = "ACH_TERESA_BOSS",
            ["Formal_Lin_Boss"] = "ACH_LIN_BOSS",
            ["Formal_IP_Boss"] = "ACH_P_BOSS",
            ["Formal_Sifu_Boss"] = "ACH_SIFU_BOSS",
            ["Formal_Aoi"] = "ACH_AOI_BOSS",
            ["Formal_GM1_boss"] = "ACH_GM_BOSS"
        };

        /// <summary>
        /// Exposes the array itself, in declaration order, without copying it.
        /// </summary>
        public static IReadOnlyList<POBAchievementDefinition> Definitions => All;

        public static IReadOnlyDictionary<string, string> BossAchievementsByEntity => BossByEntity;

        public static bool IsKnownCanonicalId(string id)
        {
            // A null or empty id returns false before the dictionary lookup, which would reject a
            // null key.
            return !string.IsNullOrEmpty(id) && ById.ContainsKey(id);
        }

        /// <summary>
        /// Checks what the manager actually holds rather than this catalog. It scans the manager's
        /// full list on every call, skips null entries and compares ids ordinally.
        /// </summary>
        public static bool IsRegisteredInManager(AchievementManager manager, string id)
        {
            if (manager == null || string.IsNullOrEmpty(id))
                return false;

            foreach (var achievement in manager.GetAllAchievements())
            {
                if (achievement != null && string.Equals(achievement.AchievementId, id, StringComparison.Ordinal))
                    return true;
            }

            return false;
        }

        public static bool TryGetDefinition(string id, out POBAchievementDefinition definition)
        {
            // The guard avoids a dictionary lookup with a null key and sets definition to null on
            // this path.
            if (string.IsNullOrEmpty(id))
            {
                definition = null;
                return false;
            }

            return ById.TryGetValue(id, out definition);
        }

        /// <summary>
        /// Lazy iterator that walks All again on each enumeration and yields only Counter-kind
        /// definitions, in catalog order.
        /// </summary>
        public static IEnumerable<POBAchievementDefinition> CounterDefinitions
        {
            get
            {
                foreach (var definition in All)
                {
                    if (definition.IsCounter)
                        yield return definition;
                }
            }
        }

        public static bool TryGetSpecialAchievementId(SpecialAchievementType type, out string id)
        {
            // Any type without a case falls through to null, which makes the method return false.
            id = type switch
            {
                SpecialAchievementType.OnePunch => "ACH_ONE_PUNCH",
                SpecialAchievementType.RunDamageDealt => "ACH_BREAKTHROUGH",
                SpecialAchievementType.RunDamageTaken => "ACH_BLOOD_TRANSFUSION",
                SpecialAchievementType.MaxHealth => "ACH_IMMOVABLE",
                SpecialAchievementType.CritOver100 => "ACH_GUARANTEED_CRIT",
                SpecialAchievementType.PachinkoJackpot => "ACH_PACHINKO_JACKPOT",
                SpecialAchievementType.GachaLastPrize => "ACH_GACHA_LAST_PRIZE",
                SpecialAchievementType.WeeklyComplete => "ACH_WEEKLY",
                SpecialAchievementType.ClassSecondForm => "ACH_CLASS_TIER2",
                SpecialAchievementType.SummonCount => "ACH_HUMAN_WAVE",
                SpecialAchievementType.WeaponEnhanceLevel => "ACH_FORGE_APPRENTICE",
                SpecialAchievementType.WeaponForgeCount => "ACH_FORGE_MASTER",
                SpecialAchievementType.NirvanaFirst => "ACH_NIRVANA",
                SpecialAchievementType.SlideKillBoss => "ACH_SLIDE_KILL",
                SpecialAchievementType.LinCoinpurseKill => "ACH_LIN_COINPURSE",
                SpecialAchievementType.EndlessFinish => "ACH_ENDLESS_CLEAR",
                SpecialAchievementType.ClearNormal => "ACH_NORMAL_CLEAR",
                SpecialAchievementType.ClearNoCard => "ACH_NOCARD_CLEAR",
                SpecialAchievementType.ClearNoWeapon => "ACH_NOWEAPON_CLEAR",
                SpecialAchievementType.Overload150 => "ACH_OVERLOAD",
                SpecialAchievementType.DodgeMaster => "ACH_DODGE_MASTER",
                SpecialAchievementType.DrinkVariety => "ACH_DRINK_1",
                _ => null
            };
            return !string.IsNullOrEmpty(id);
        }

        public static bool TryGetSpecialThreshold(SpecialAchievementType type, out float threshold)
        {
            // Only types that are measured against a number get a threshold. Other types,
            // including PachinkoJackpot, which does have an id, fall through to 0 and return
            // false. The DodgeMaster value of 500 and the DrinkVariety value of 30 equal the
            // target counts of their Counter definitions.
            threshold = type switch
            {
                SpecialAchievementType.OnePunch => 100000f,
                SpecialAchievementType.RunDamageDealt => 10000000f,
                SpecialAchievementType.RunDamageTaken => 5000f,
                SpecialAchievementType.MaxHealth => 2000f,
                SpecialAchievementType.CritOver100 => 1f,
                SpecialAchievementType.SummonCount => 20f,
                SpecialAchievementType.WeaponEnhanceLevel => 25f,
                SpecialAchievementType.WeaponForgeCount => 5f,
                SpecialAchievementType.Overload150 => 150f,
                SpecialAchievementType.DodgeMaster => 500f,
                SpecialAchievementType.DrinkVariety => 30f,
                _ => 0f
            };
            return threshold > 0f;
        }

        public static bool TryGetBossAchievementId(string entityName, out string id)
        {
            // The guard avoids a dictionary lookup with a null key and sets id to null on this
            // path.
            if (string.IsNullOrEmpty(entityName))
            {
                id = null;
                return false;
            }

            return BossByEntity.TryGetValue(entityName, out id);
        }

        /// <summary>
        /// Builds a definition on the shared RouteEvent with a target count of 1. enabledByDefault
        /// stays true unless it is passed, and every entry in All leaves it at that default.
        /// </summary>
        static POBAchievementDefinition Event(string id, AchievementCategory category, bool enabledByDefault = true)
        {
            return new POBAchievementDefinition(
                id,
                POBAchievementConditionKind.Event,
                RouteEvent,
                1,
                category,
                AllSortOrder.Next(),
                enabledByDefault);
        }

        /// <summary>
        /// Builds a definition that stores the given eventId and targetCount as they are; for
        /// example, ACH_COIN_2 uses Coin.Spent with 100000.
        /// </summary>
        static POBAchievementDefinition Counter(
            string id,
            string eventId,
            int targetCount,
            AchievementCategory category,
            bool enabledByDefault = true)
        {
            return new POBAchievementDefinition(
                id,
                POBAchievementConditionKind.Counter,
                eventId,
                targetCount,
                category,
                AllSortOrder.Next(),
                enabledByDefault);
        }

        /// <summary>
        /// Uses indexer assignment instead of Add, so a duplicate id overwrites the earlier
        /// definition instead of throwing.
        /// </summary>
        static Dictionary<string, POBAchievementDefinition> BuildById()
        {
            var result = new Dictionary<string, POBAchievementDefinition>(StringComparer.Ordinal);
            foreach (var definition in All)
                result[definition.Id] = definition;
            return result;
        }

        /// <summary>
        /// Shared counter for Event and Counter. Because it only advances while All is being built,
        /// its values run 0, 1, 2 and so on in array order.
        /// </summary>
        static class AllSortOrder
        {
            static int _next;

            public static int Next() => _next++;
        }
    }
}
