/*
 * Immutable internal pair of an AbilityHandler and an owner token, both fixed at construction and
 * exposed read-only.
 */
using DALROVO.AbilitySystem;
using DALROVO.CoreSystem;

namespace DALROVO.AbilitySystem.EffectComponents
{
    internal readonly struct HeldAbilityRegistryEntry
    {
        public HeldAbilityRegistryEntry(AbilityHandler handler, object ownerToken)
        {
            Handler = handler;
            OwnerToken = ownerToken;
        }

        public AbilityHandler Handler { get; }
        public object OwnerToken { get; }
    }
}
