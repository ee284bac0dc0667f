/*
 * Base type for modifiers that transform KnockBackData in a modifier chain.
 */
namespace DALROVO.Modifiers
{
    public abstract class KnockbackModifiers : Modifier<KnockBackData>
    {
        
    }
}
