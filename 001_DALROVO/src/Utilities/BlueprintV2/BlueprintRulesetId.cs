/*
 * Constants identifying the blueprint ruleset: algorithm id, version number and display prefix.
 */
namespace DALROVO.Utilities.BlueprintV2
{
    public static class BlueprintRulesetId
    {
        public const string AlgorithmId = "pob.blueprint";
        public const int AlgorithmVersion = 2;
        public const string DisplayPrefix = "BP2";
    }
}
