/*
 * Immutable result of delivering a combat hit: a kind plus the Core the hit reached. The
 * constructor is private, so the two factory methods are the only way to pair a kind with a
 * target. None is the default value: Kind at its zero value and a null TargetCore.
 */
namespace DALROVO.Utilities
{
    using DALROVO.CoreSystem;

    public readonly struct CombatHitDeliveryResult
    {
        public static CombatHitDeliveryResult None => default;

        public CombatHitDeliveryKind Kind { get; }

        public Core TargetCore { get; }

        private CombatHitDeliveryResult(CombatHitDeliveryKind kind, Core targetCore)
        {
            Kind = kind;
            TargetCore = targetCore;
        }

        public static CombatHitDeliveryResult CoreDamage(Core targetCore)
        {
            return new CombatHitDeliveryResult(CombatHitDeliveryKind.CoreDamage, targetCore);
        }

        public static CombatHitDeliveryResult DestructibleCore(Core targetCore)
        {
            return new CombatHitDeliveryResult(CombatHitDeliveryKind.DestructibleCore, targetCore);
        }
    }
}
