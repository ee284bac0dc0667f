/*
 * Looks up the lever for the active raid's map and returns early if it was already pulled.
 * Otherwise it runs each effect in list order against the raid's content state, and only then
 * records the lever as activated. Every change lands on the raid session, not on the profile's
 * items.
 */
namespace DALROVO.Extraction
{
    /// <summary>
    /// Pulls a lever of the active raid's map once and applies its inline effects: more raid time,
    /// an earlier extraction point, a raid flag, or a bonus container group.
    /// </summary>
    public static class ExtractionLeverService
    {
        public static bool TryActivate(ExtractionProfileSaveData profile, ExtractionPlayableConfig config, string leverId, ref ExtractionLeverActivationResult result)
        {
            ExtractionRaidSession raid = profile?.ActiveRaid;
            if (raid == null || config == null || !config.TryGetGateDefinition(leverId, raid.MapId, out ExtractionLeverDefinition lever))
            {
                result = ExtractionLeverActivationResult.Failed;
                return false;
            }

            raid.EnsureInitialized();
            // A second pull reports AlreadyActivated and returns true without applying any effect
            // again.
            if (raid.Content.ActivatedLeverIds.Contains(leverId))
            {
                result = ExtractionLeverActivationResult.AlreadyActivated;
                return true;
            }

            foreach (ExtractionLeverEffectDefinition effect in lever.Effects ?? new System.Collections.Generic.List<ExtractionLeverEffectDefinition>())
            {
                // A null effect gives a null type, which matches no case and is skipped; types
                // with no case are skipped too.
                switch (effect?.EffectType)
                {
                    case ExtractionLeverEffectType.AdjustRaidDuration:
                        raid.Content.DeadlineExtensionSeconds += effect.Amount;
                        break;
                    case ExtractionLeverEffectType.AdjustExtractionDuration:
                        if (config.TryGetExtractionPoint(effect.TargetId, raid.MapId, out ExtractionPointDefinition point))
                        {
                            // The point's current opening time moves earlier by Amount, floored at
                            // zero. A point opening at 600 seconds with Amount 120 opens at 480;
                            // with Amount 900 it opens at 0.
                            int openAt = (int)System.Math.Max(0, ExtractionRaidPressureService.GetOpenAtElapsedSeconds(raid, point) - effect.Amount);
                            if (raid.TryGetExtractionPointRuntimeState(point.PointId, out ExtractionPointRuntimeState state))
                            {
                                state.EffectiveOpenAtElapsedSeconds = openAt;
                            }
                            else
                            {
                                // When the point has no runtime state yet, a new one is added
                                // carrying the computed opening time.
                                raid.Content.ExtractionPointStates.Add(new ExtractionPointRuntimeState(point.PointId, openAt, -1));
                            }
                        }

                        break;
                    case ExtractionLeverEffectType.SetFlag:
                        raid.MarkRaidFlag(effect.TargetId);
                        break;
                    case ExtractionLeverEffectType.ActivateLootBonus:
                        // The contains check keeps each bonus group id in the list once, even when
                        // several effects name it.
                        if (!raid.Content.UnlockedBonusContainerGroupIds.Contains(effect.TargetId))
                        {
                            raid.Content.UnlockedBonusContainerGroupIds.Add(effect.TargetId);
                        }

                        break;
                }
            }

            // Recorded after the effects, so the early-return check above matches only levers
            // whose effects have run.
            raid.Content.ActivatedLeverIds.Add(leverId);
            result = ExtractionLeverActivationResult.Activated;
            return true;
        }
    }
}
