/*
 * Keeps weapon stat registries keyed by string, apart from other stat managers.
 */
using DALROVO.CoreSystem.StatsSystem;

namespace DALROVO.ModifierSystem
{
    public class WeaponStatModifierManager : StatModifierManagerBase<string, WeaponStatType>
    {

    }
}
