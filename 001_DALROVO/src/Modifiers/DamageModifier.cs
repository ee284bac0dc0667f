/*
 * Base type for modifiers that transform DamageData in a modifier chain.
 */
using DALROVO.Utilities.Interfaces;

namespace DALROVO.Modifiers
{
    public abstract class DamageModifier : Modifier<DamageData>
    {
      
    }
}
