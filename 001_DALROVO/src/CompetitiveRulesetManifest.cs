/*
 * Captures the identity that a competitive run and its uploaded result must agree on: the mode,
 * the algorithm and profile versions, the ruleset and board revisions, the certified content
 * revision, and whether uploads are allowed. ForWeekly copies the versions and revisions from a
 * weekly config. ForSpeedRun and ForEndless share ForSeason, which fixes the algorithm version and
 * picks the ruleset by mode. ValidateContentRevision is then called on a built manifest to confirm
 * it can be uploaded and that the running content revision matches the certified one.
 */
using System;

namespace DALROVO
{
    /// <summary>
    /// Complete immutable identity shared by a competitive gameplay run and its result.
    /// </summary>
    [Serializable]
    public sealed class CompetitiveRulesetManifest
    {
        public CompetitiveMode Mode;
        public int AlgorithmVersion;
        public int ProfileVersion;
        public string RulesetRevision;
        public int BoardRevision;
        public string ExpectedContentRevision;
        /// <summary>
        /// Weekly manifests always set this to true, while season manifests set it only when the
        /// season number is positive and the season is active.
        /// </summary>
        public bool AllowUploads;

        /// <summary>Builds the manifest described by a weekly challenge configuration.</summary>
        public static CompetitiveRulesetManifest ForWeekly(WeeklyChallengeConfig config)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));
            return new CompetitiveRulesetManifest
            {
                Mode = CompetitiveMode.Weekly,
                AlgorithmVersion = config.AlgorithmVersion,
                ProfileVersion = config.ProfileVersion,
                RulesetRevision = config.RulesetRevision,
                BoardRevision = config.BoardRevision,
                ExpectedContentRevision = config.ExpectedContentRevision,
                AllowUploads = true
            };
        }

        /// <summary>
        /// A null config yields board revision 0 through the null-conditional, but ForSeason still
        /// throws ArgumentNullException for it.
        /// </summary>
        public static CompetitiveRulesetManifest ForSpeedRun(SeasonConfig config)
            => ForSeason(config, CompetitiveMode.SpeedRun, config?.SpeedRunBoardRevision ?? 0);

        public static CompetitiveRulesetManifest ForEndless(SeasonConfig config)
            => ForSeason(config, CompetitiveMode.NewEndless, config?.EndlessBoardRevision ?? 0);

        public bool ValidateContentRevision(string actual, out string error)
        {
            // The checks run in a fixed order and the first failure decides the message; for
            // example, a manifest with AlgorithmVersion 1 is rejected here even when its content
            // revision matches.
            if (!AllowUploads || AlgorithmVersion != 2 || ProfileVersion <= 0 ||
                BoardRevision <= 0 || string.IsNullOrEmpty(RulesetRevision))
            {
                error = "Competitive manifest identity is invalid or query-only.";
                return false;
            }
            if (string.IsNullOrEmpty(ExpectedContentRevision))
            {
                error = "ExpectedContentRevision has not been certified.";
                return false;
            }
            // The ordinal comparison is exact and case-sensitive, so "Rev1" against "rev1" counts
            // as drift, and a null actual never matches because the expected value is known to be
            // non-empty at this point.
            if (!StringComparer.Ordinal.Equals(ExpectedContentRevision, actual))
            {
                error = "Blueprint content revision drifted from the certified manifest.";
                return false;
            }
            error = null;
            return true;
        }

        static CompetitiveRulesetManifest ForSeason(SeasonConfig config, CompetitiveMode mode, int boardRevision)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));
            return new CompetitiveRulesetManifest
            {
                Mode = mode,
                AlgorithmVersion = 2,
                ProfileVersion = config.ProfileVersion,
                RulesetRevision = mode == CompetitiveMode.SpeedRun ? "speedrun-rules-v2" : "endless-rules-v2",
                BoardRevision = boardRevision,
                ExpectedContentRevision = config.ExpectedContentRevision,
                AllowUploads = config.SeasonNumber > 0 && config.IsActive
            };
        }
    }
}
