/*
 * Pre-creates pooled particles and the damage-number pool so combat feedback does not have to
 * instantiate them mid-fight. Each time a room's presentation begins, it warms common damage and
 * death particles, then every particle referenced by damage or feedback effects on the player's
 * carried cards. A prefab is warmed again only if its pool has since emptied. The returned counts
 * add up to the number of objects newly warmed in that pass.
 */
using System.Collections.Generic;
using DALROVO;
using DALROVO.AssetsSystem;
using DALROVO.AbilitySystem;
using DALROVO.AbilitySystem.EffectComponents;
using DALROVO.CoreSystem;
using DALROVO.Utilities;
using UnityEngine;

namespace DALROVO.DALROVOUtilities
{
    public static class CombatFeedbackPrewarmer
    {
        /// <summary>
        /// Instance IDs of prefabs already warmed. An ID stays here even after its pool drains, so
        /// PrewarmObject also checks the live pool count.
        /// </summary>
        private static readonly HashSet<int> WarmedPrefabIds = new HashSet<int>();
        private static bool damageNumberPrewarmed;

        /// <summary>
        /// SubsystemRegistration runs at the start of each play session, so this clears static
        /// state that would otherwise survive when domain reload is disabled.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRuntimeState()
        {
            POBSceneManager.OnRoomPresentationEnter -= HandleRoomPresentationEnter;
            WarmedPrefabIds.Clear();
            damageNumberPrewarmed = false;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
        private static void RegisterRoomWarmup()
        {
            // Removing before adding keeps the handler registered only once, even if this runs
            // more than once.
            POBSceneManager.OnRoomPresentationEnter -= HandleRoomPresentationEnter;
            POBSceneManager.OnRoomPresentationEnter += HandleRoomPresentationEnter;
        }

        /// <summary>
        /// Common feedback is warmed even with no player. The result sums every helper's count, so
        /// 3 common particles plus 2 card particles give 5.
        /// </summary>
        public static int PrewarmCurrentLoadout(Player player)
        {
            int warmed = PrewarmCommonFeedback();
            if (!player || player.Core == null)
                return warmed;

            CardInventory inventory = player.Core.GetCoreComponent<PlayerInventory>()?.CardInventory;
            if (inventory?.CardStatus == null)
                return warmed;

            foreach (CardStatus status in inventory.CardStatus.Values)
            {
                if (status?.CardsData == null)
                    continue;

                var cards = status.CardsData;
                for (int i = 0; i < cards.Count; i++)
                    warmed += PrewarmCardFeedback(cards[i]);
            }

            return warmed;
        }

        private static void HandleRoomPresentationEnter(LevelType level, RoomConfig room, int roomIndex, string roomName)
        {
            // The room arguments are ignored. A missing Player.Instance still warms the common
            // feedback.
            PrewarmCurrentLoadout(Player.Instance);
        }

        private static int PrewarmCommonFeedback()
        {
            int warmed = 0;

            CoreCompConfig coreConfig = ConfigInitSingleton<CoreCompConfig>.Current;
            if (coreConfig)
            {
                warmed += PrewarmObject(coreConfig.DamageParticle);
                warmed += PrewarmObject(coreConfig.DefaultDeathParticle);
            }

            POBAssetsData assets = ConfigInitSingleton<POBAssetsData>.Current;
            if (assets?.DamageParticles != null)
            {
                foreach (List<GameObject> particles in assets.DamageParticles.Values)
                {
                    if (particles == null)
                        continue;
                    foreach (GameObject particle in particles)
                        warmed += PrewarmObject(particle);
                }
            }

            // The damage-number pool is counted once per session. If PrewarmDamageNumberPool
            // returns false, it is tried again on the next call.
            if (!damageNumberPrewarmed && AssetsManager.PrewarmDamageNumberPool())
            {
                damageNumberPrewarmed = true;
                warmed++;
            }

            return warmed;
        }

        private static int PrewarmCardFeedback(CardDataSO card)
        {
            if (!card || card.AbilityData == null)
                return 0;

            int warmed = 0;
            foreach (AbilityDataSO ability in card.AbilityData)
            {
                if (!ability || ability.EffectData == null)
                    continue;

                // Only three effect data types are inspected. Any other effect contributes
                // nothing.
                foreach (EffectComponentData effect in ability.EffectData.Values)
                {
                    if (effect is DamageAbilityData damage)
                    {
                        warmed += PrewarmDamageInfos(damage.TargetDamageInfos);
                        warmed += PrewarmDamageInfos(damage.SelfDamageInfos);
                    }
                    else if (effect is StatScaledDamageEffectData scaled)
                    {
                        warmed += PrewarmScaledDamageInfos(scaled.TargetDamageInfos);
                        warmed += PrewarmScaledDamageInfos(scaled.SelfDamageInfos);
                    }
                    else if (effect is AbilityFeedBacksData feedback)
                    {
                        warmed += PrewarmFeedback(feedback.SourceFeedBacksInfo);
                        warmed += PrewarmFeedback(feedback.TargetFeedBacksInfo);
                    }
                }
            }

            return warmed;
        }

        private static int PrewarmDamageInfos(IReadOnlyList<DamageInfo> infos)
        {
            if (infos == null)
                return 0;

            int warmed = 0;
            for (int i = 0; i < infos.Count; i++)
            {
                warmed += PrewarmObject(infos[i].Particle);
                warmed += PrewarmFeedback(infos[i].FeedBacksInfo);
            }

            return warmed;
        }

        private static int PrewarmScaledDamageInfos(IReadOnlyList<StatScaledDamageInfo> infos)
        {
            if (infos == null)
                return 0;

            int warmed = 0;
            for (int i = 0; i < infos.Count; i++)
            {
                // Null entries are skipped here, but the DamageInfo list above is read without
                // that check.
                if (infos[i] == null)
                    continue;

                warmed += PrewarmObject(infos[i].DamageInfoTemplate.Particle);
                warmed += PrewarmFeedback(infos[i].DamageInfoTemplate.FeedBacksInfo);
            }

            return warmed;
        }

        private static int PrewarmFeedback(FeedBacksInfo info)
        {
            // Only the prefab field matching the particle type is warmed. Any other type yields
            // null, which warms nothing.
            UnityEngine.Object prefab = info.ParticleInfo.Type switch
            {
                ParticleType.GameObject => info.ParticleInfo.Particle,
                ParticleType.Animator => info.ParticleInfo.AnimParticle,
                ParticleType.ParticleSystem => info.ParticleInfo.ParticleSystem,
                _ => null
            };
            return PrewarmObject(prefab);
        }

        private static int PrewarmObject(UnityEngine.Object prefab)
        {
            if (!prefab)
                return 0;

            int prefabId = prefab.GetInstanceID();
            // Skips the prefab only when it was warmed before and its pool still holds objects. A
            // drained pool, with a count of 0, gets warmed again.
            if (WarmedPrefabIds.Contains(prefabId)
                && AssetsManager.GetPoolCount(prefab.name) > 0)
            {
                return 0;
            }

            // One instance is placed in the WeaponParticles pool. It counts only if the pool count
            // then becomes positive, and otherwise the ID is not recorded, so a later call
            // retries.
            AssetsManager.Prewarm(prefab, 1, poolType: PoolType.WeaponParticles);
            if (AssetsManager.GetPoolCount(prefab.name) <= 0)
                return 0;

            WarmedPrefabIds.Add(prefabId);
            return 1;
        }
    }
}
