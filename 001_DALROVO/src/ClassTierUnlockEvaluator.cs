/*
 * Decides whether a class tier can be selected, unlocked through a quest or bought with resources,
 * and writes selections and unlocks into a ClassSaveData passed by ref. GetStatus is the single
 * classifier that every other method consults. Each mutating method first requires the exact
 * status it handles, so a tier cannot be unlocked through the wrong path. Restoring a selection
 * falls back from the saved selection to the saved class, then Class2, then every class in enum
 * order. Quest ids from all configured tiers can also be accepted in bulk once the quest runtime
 * is ready.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using DALROVO;
using DALROVO.CoreSystem;
using UnityEngine;
using TelnoLio.Quest;

namespace DALROVO
{
    /// <summary>
    /// Shared unlock and selection checks for class tiers. Requirement metadata belongs
    /// to ClassData assets; runtime evaluations live here so enhancement and upgrade UI
    /// do not duplicate persistence rules.
    /// </summary>
    public static class ClassTierUnlockEvaluator
    {
        /// <summary>
        /// Selection only succeeds on Unlocked. QuestReady or ResourceLocked tiers must first go
        /// through TryUnlockQuestTier or TryUnlockResourceTier, and on failure saveData is left
        /// untouched.
        /// </summary>
        public static bool TrySelectTier(
            PlayerClassType classType,
            ClassTier tier,
            ref ClassSaveData saveData,
            IReadOnlyDictionary<PlayerClassType, ClassData> allClasses)
        {
            if (GetStatus(classType, tier, saveData, allClasses) != ClassTierUnlockStatus.Unlocked)
                return false;

            saveData.SetData(classType, tier);
            return true;
        }

        public static bool TryRestoreSelection(
            ref ClassSaveData saveData,
            IReadOnlyDictionary<PlayerClassType, ClassData> allClasses)
        {
            // If the saved class and tier still evaluate to Unlocked, nothing is rewritten.
            if (GetStatus(saveData.Class, saveData.Tier, saveData, allClasses) ==
                ClassTierUnlockStatus.Unlocked)
            {
                return true;
            }

            // The saved class is tried first, then Class2, then each class in enum order. Class2
            // and the saved class are retried in the loop, which only repeats a failed lookup.
            if (TryRestoreClass(saveData.Class, ref saveData, allClasses) ||
                TryRestoreClass(PlayerClassType.Class2, ref saveData, allClasses))
            {
                return true;
            }

            foreach (PlayerClassType classType in Enum.GetValues(typeof(PlayerClassType)))
            {
                if (TryRestoreClass(classType, ref saveData, allClasses))
                    return true;
            }

            // No class has any unlocked tier, so saveData keeps its original Class and Tier and
            // the caller decides what to do.
            return false;
        }

        private static bool TryRestoreClass(
            PlayerClassType classType,
            ref ClassSaveData saveData,
            IReadOnlyDictionary<PlayerClassType, ClassData> allClasses)
        {
            // The tier remembered for this class is preferred; otherwise the first unlocked tier
            // in ClassTier enum order wins. saveData is only modified when a tier is found.
            ClassTier rememberedTier = saveData.GetRememberedTier(classType);
            if (GetStatus(classType, rememberedTier, saveData, allClasses) == ClassTierUnlockStatus.Unlocked)
            {
                saveData.Class = classType;
                saveData.Tier = rememberedTier;
                return true;
            }

            foreach (ClassTier tier in Enum.GetValues(typeof(ClassTier)))
            {
                if (GetStatus(classType, tier, saveData, allClasses) != ClassTierUnlockStatus.Unlocked)
                    continue;

                saveData.Class = classType;
                saveData.Tier = tier;
                return true;
            }

            return false;
        }

        public static ClassTierUnlockStatus GetStatus(
            PlayerClassType classType,
            ClassTier tier,
            ClassSaveData saveData,
            IReadOnlyDictionary<PlayerClassType, ClassData> allClasses)
        {
            // Any missing link in the lookup chain (no dictionary, no ClassData, no tier entry, a
            // null tier) is reported as InProduction, the same as a tier flagged IsInProduction.
            // This means unconfigured tiers can never be selected or unlocked.
            if (allClasses == null ||
                !allClasses.TryGetValue(classType, out ClassData classData) ||
                classData == null ||
                !classData.TryGetTierData(tier, out ClassTierData tierData) ||
                tierData == null ||
                tierData.IsInProduction)
            {
                return ClassTierUnlockStatus.InProduction;
            }

            // Init-unlocked and saved unlocks are checked before any requirement, so a tier
            // unlocked once stays Unlocked whatever its requirement says.
            if (tierData.IsInitUnlocked || IsSavedUnlocked(saveData, classType, tier))
                return ClassTierUnlockStatus.Unlocked;

            ClassTierUnlockRequirement requirement = tierData.UnlockRequirement;
            // A tier with no quest requirement is treated as purchasable with resources.
            if (!requirement.HasQuestRequirement)
                return ClassTierUnlockStatus.ResourceLocked;

            QuestState questState = POBQuestRuntime.GetState(requirement.QuestId);
            // Only ReadyToTurnIn makes the quest unlock claimable; every other quest state maps to
            // QuestLocked.
            return questState switch
            {
                QuestState.ReadyToTurnIn => ClassTierUnlockStatus.QuestReady,
                _ => ClassTierUnlockStatus.QuestLocked,
            };
        }

        public static bool TryUnlockQuestTier(
            PlayerClassType classType,
            ClassTier tier,
            ref ClassSaveData saveData,
            IReadOnlyDictionary<PlayerClassType, ClassData> allClasses)
        {
            // Requiring QuestReady makes this a no-op for tiers that are already unlocked,
            // resource-gated or whose quest is not ready. This method makes no quest call itself.
            if (GetStatus(classType, tier, saveData, allClasses) != ClassTierUnlockStatus.QuestReady)
                return false;

            saveData.MarkUnlocked(classType, tier);
            // Unlocking tier II by either path grants the ClassSecondForm achievement.
            if (tier == ClassTier.II)
                POBAchievements.Unlock(SpecialAchievementType.ClassSecondForm);
            return true;
        }

        public static bool TryUnlockResourceTier(
            Core playerCore,
            PlayerClassType classType,
            ClassTier tier,
            ref ClassSaveData saveData,
            IReadOnlyDictionary<PlayerClassType, ClassData> allClasses,
            Dictionary<ResourceType, int> cost)
        {
            if (GetStatus(classType, tier, saveData, allClasses) != ClassTierUnlockStatus.ResourceLocked)
                return false;

            // The cost argument is only a fallback; when the tier data exists, its requirement
            // supplies the cost through GetResourceCost.
            Dictionary<ResourceType, int> resourceCost = GetResourceUnlockCost(
                classType,
                tier,
                allClasses,
                cost);
            // Resources are deducted through the DecreaseResourceEvent subject before the unlock
            // is saved. A false result leaves the tier locked and the save unchanged.
            if (SubjectFuncEvent<DecreaseResourceEvent, Core, Dictionary<ResourceType, int>, bool>
                    .Trigger(playerCore, resourceCost) == false)
                return false;

            saveData.MarkUnlocked(classType, tier);
            if (tier == ClassTier.II)
                POBAchievements.Unlock(SpecialAchievementType.ClassSecondForm);
            return true;
        }

        public static Dictionary<ResourceType, int> GetResourceUnlockCost(
            PlayerClassType classType,
            ClassTier tier,
            IReadOnlyDictionary<PlayerClassType, ClassData> allClasses,
            Dictionary<ResourceType, int> fallbackCost)
        {
            // Returns fallbackCost itself when the class or tier data can't be found.
            return allClasses != null &&
                   allClasses.TryGetValue(classType, out ClassData classData) &&
                   classData != null &&
                   classData.TryGetTierData(tier, out ClassTierData tierData) &&
                   tierData != null
                ? tierData.UnlockRequirement.GetResourceCost(fallbackCost)
                : fallbackCost;
        }

        /// <summary>
        /// Accepts every unique QuestInfo referenced by class-tier unlock requirements
        /// that has not been started yet.
        /// </summary>
        public static async UniTask<int> AcceptConfiguredQuestUnlocksAsync()
        {
            // Returns 0 without touching any quest if the quest runtime cannot be made ready or no
            // class data is loaded.
            if (!await POBQuestRuntime.EnsureReadyAsync())
                return 0;

            Dictionary<PlayerClassType, ClassData> allClasses = ConfigInitSingleton<POBAssetsData>.Current?.ClassData;
            if (allClasses == null)
                return 0;

            // Ids are gathered from every tier of every non-null class and deduplicated ordinally,
            // so a quest shared by several tiers is accepted at most once per call.
            string[] questIds = allClasses.Values
                .Where(classData => classData != null)
                .SelectMany(GetQuestUnlockIds)
                .Distinct(StringComparer.Ordinal)
                .ToArray();

            int accepted = 0;
            foreach (string questId in questIds)
            {
                // Only NotStarted quests are attempted, and only successful acceptances are
                // counted. For example, with three ids where one is NotStarted and accepted, one
                // is in progress and one fails acceptance, the result is 1.
                bool wasAccepted = POBQuestRuntime.GetState(questId) == QuestState.NotStarted;
                if (wasAccepted)
                    wasAccepted = await POBQuestRuntime.TryAcceptQuestAsync(questId);

                if (wasAccepted)
                    accepted++;
            }

            return accepted;
        }

        private static IEnumerable<string> GetQuestUnlockIds(ClassData classData)
        {
            foreach (ClassTier tier in Enum.GetValues(typeof(ClassTier)))
            {
                if (!classData.TryGetTierData(tier, out ClassTierData tierData) || tierData == null)
                    continue;

                ClassTierUnlockRequirement requirement = tierData.UnlockRequirement;
                // Ids are trimmed here so that whitespace variants collapse in the Distinct step.
                if (requirement.HasQuestRequirement)
                    yield return requirement.QuestId.Trim();
            }
        }

        private static bool IsSavedUnlocked(
            ClassSaveData saveData,
            PlayerClassType classType,
            ClassTier tier)
        {
            // A null UnlockedTiers map, or a null set for the class, counts as not unlocked.
            return saveData.UnlockedTiers != null &&
                   saveData.UnlockedTiers.TryGetValue(classType, out HashSet<ClassTier> tiers) &&
                   tiers != null &&
                   tiers.Contains(tier);
        }
    }
}
