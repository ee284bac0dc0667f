/*
 * Runs a value through an ordered chain of modifiers. Each modifier gets the previous one's
 * output, in insertion order, and the final result is returned.
 */
using System;
using System.Collections.Generic;

namespace DALROVO.Modifiers
{
    public class ModifierContainer<T,U> where T : Modifier<U>
    {
        readonly List<T> modifiers = new List<T>();

        public IReadOnlyList<T> Modifiers => modifiers;
    
        public void AddModifier(T modifier)
        {
            modifiers.Add(modifier);
        }

        public void RemoveModifier(T modifier)
        {
            modifiers.Remove(modifier);
        }

        public U ApplyModifiers(U initialValue)
        {
            // Iterates a snapshot, so modifiers added or removed while the chain runs don't break
            // enumeration; an empty list reuses a shared empty array.
            var modifiersArray = modifiers.Count==0?Array.Empty<T>():modifiers.ToArray();
        
            U value = initialValue;
            foreach (var modifier in modifiersArray)
            {
                 value = modifier.ModifyValue(value);   
            }

            return value;
        }
    
        public void ClearModifer()
        {
            modifiers.Clear();
        }
    }

    public abstract class Modifier<T> : Modifier
    {
        public abstract T ModifyValue(T value);
    }

    public abstract class Modifier
    {
    
    }
}
