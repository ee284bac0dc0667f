/*
 * Base type for modifiers that transform PoiseDamageData, such as block and parry.
 */
using DALROVO.Utilities.Interfaces;

namespace DALROVO.Modifiers
{
    public abstract class PoiseDamageModifier : Modifier<PoiseDamageData>
    {
       
    }
}
