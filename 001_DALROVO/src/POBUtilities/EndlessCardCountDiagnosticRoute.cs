/*
 * Labels each diagnostic record with its route as a fixed integer from 0 to 64. The values are
 * grouped by name prefix into death dispatch, save, match history, kill, damage, stat, death, pool
 * return, core disable, buff receiver and summon spawn steps.
 */
namespace DALROVO.POBUtilities
{
    /// <summary>
    /// Identifies the exact persistence/reload/tally route represented by a diagnostic record.
    /// Values are explicit because the Editor observation service may load records from disk.
    /// </summary>
    public enum EndlessCardCountDiagnosticRoute
    {
        /// <summary>
        /// Every value from 0 to 64 is used once, in source order; a new route takes 65, and
        /// reusing or shifting a number relabels records already stored.
        /// </summary>
        DeathDispatch = 0,
        DeathDispatchHandler = 1,
        DeathTriggerAbility = 2,
        PlayerSaveData = 3,
        PlayerInventorySaveData = 4,
        BuffSaveData = 5,
        SaveGameEventTrigger = 6,
        /// <summary>
        /// SaveFlush and its four sub-steps occupy 7 to 11.
        /// </summary>
        SaveFlush = 7,
        SaveFlushCleanup = 8,
        SaveFlushSaveKey = 9,
        SaveFlushDeleteKey = 10,
        SaveFlushCommit = 11,
        PreserveEndlessShadow = 12,
        MatchHistoryBuildRecord = 13,
        MatchHistoryCardIds = 14,
        MatchHistoryCardSeries = 15,
        MatchHistoryBuffs = 16,
        MatchHistoryFlush = 17,
        /// <summary>
        /// The Kill routes span 18 to 23.
        /// </summary>
        KillProgress = 18,
        KillBattle = 19,
        KillReward = 20,
        KillEntityDisable = 21,
        KillUpdateEntity = 22,
        KillSteamFlush = 23,
        /// <summary>
        /// Damage routes take 24 to 27, and the DamageReceiver steps take 28 to 33.
        /// </summary>
        DamageHitQuery = 24,
        DamageApplyTargets = 25,
        DamageApplySingle = 26,
        DamageFeedback = 27,
        DamageReceiverApplyModifiers = 28,
        DamageReceiverOnDamage = 29,
        DamageReceiverDecreaseStats = 30,
        DamageReceiverDamageText = 31,
        DamageReceiverApplyEffects = 32,
        DamageReceiverHealthDecrease = 33,
        CurrentStatOnValueChange = 34,
        CurrentStatOnCurrentValueZero = 35,
        CurrentStatOnCurrentValueMax = 36,
        DeathBeforeSourceDeath = 37,
        DeathFeedback = 38,
        DeathOnCoreDeath = 39,
        DeathSpawnBodyEvent = 40,
        DeathReturnToPool = 41,
        DeathDeadBodySpawn = 42,
        /// <summary>
        /// PoolReturn steps take 43 to 47, and the CoreOnDisable steps take 48 to 53.
        /// </summary>
        PoolReturnContext = 43,
        PoolReturnSetActive = 44,
        PoolReturnKillTweens = 45,
        PoolReturnRegister = 46,
        PoolReturnLru = 47,
        CoreOnDisable = 48,
        CoreOnDisableAggroClear = 49,
        CoreOnDisableDisableEvent = 50,
        CoreOnDisableRemoveActiveEntity = 51,
        CoreOnDisableStaticEvent = 52,
        CoreOnDisableDeathEvent = 53,
        BuffReceiverOnDisable = 54,
        BuffReceiverResetBuffs = 55,
        BuffReceiverPendingRelease = 56,
        BuffReceiverUnregisterEvents = 57,
        SpawnSummonResolve = 58,
        SpawnSummonSlot = 59,
        SpawnSummonSpawn = 60,
        SpawnSummonFinalize = 61,
        ExtraSpawn = 62,
        SmokeRouteStep = 63,
        /// <summary>
        /// SteadyStateSample = 64 is the highest value.
        /// </summary>
        SteadyStateSample = 64
    }
}
