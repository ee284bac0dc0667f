/*
 * Error codes for blueprint generation, and the named random domains generation uses.
 */
namespace DALROVO.Utilities.BlueprintV2
{
    public enum BlueprintGenerationErrorCode
    {
        None = 0,
        InvalidRequest,
        UnsupportedAlgorithm,
        ContentRevisionMismatch,
        MissingStartRoom,
        EmptyBattlePool,
        UnknownRoom,
        InvariantViolation,
        InternalError,
    }

    public enum BlueprintRandomDomain
    {
        /// <summary>
        /// The explicit values start at 1, so the default value 0 matches no member.
        /// </summary>
        TypeAxis = 1,
        FixedRoom = 2,
        SpecialRoom = 3,
        BattleRoom = 4,
        Reward = 5,
        Variant = 6,
        WeeklyRule = 7,
    }
}
