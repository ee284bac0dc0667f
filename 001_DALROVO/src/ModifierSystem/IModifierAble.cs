/*
 * Generic receiver that is told when a source adds or removes a list of modifiers of type
 * TModifier.
 */
using System.Collections.Generic;

namespace DALROVO.ModifierSystem
{
    public interface IModifierAble<TModifier>
    {
        void OnComponentsAdded(object source, List<TModifier> modifiers);
        void OnComponentsRemoved(object source, List<TModifier> modifiers);
    }
}
