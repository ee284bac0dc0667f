/*
 * Four combinable placement bits, for example Selectable | HorseRace = 5, and a plain three-value
 * release kind.
 */
using System;

namespace DALROVO
{
    [Flags]
    public enum ContentReleaseCardPlacement
    {
        None = 0,
        Selectable = 1 << 0,
        AllCards = 1 << 1,
        HorseRace = 1 << 2,
        Negative = 1 << 3,
    }

    public enum ContentReleaseKind
    {
        Class,
        Card,
        Weapon
    }
}
