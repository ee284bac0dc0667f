/*
 * Carries the board key, generation, commit, ruleset and weekly rules that TryGetUpload returns
 * once every check passes; its setters are internal, so only this assembly fills it.
 */
using DALROVO.Utilities.BlueprintV2;
namespace DALROVO
{
    /// <summary>
    /// Upload bundle produced by <see cref="CompetitiveRunContext.TryGetUpload"/>.
    /// </summary>
    public sealed class CompetitiveRunDescriptor
    {
        public string BoardKey { get; internal set; }
        public RunGenerationDescriptor Generation { get; internal set; }
        public RunCommitManifest Commit { get; internal set; }
        public CompetitiveRulesetManifest RulesetManifest { get; internal set; }
        public SelectedWeeklyRuleSet SelectedWeeklyRules { get; internal set; }
    }
}
