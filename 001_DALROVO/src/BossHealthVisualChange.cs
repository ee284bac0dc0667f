/*
 * Internal kinds of boss health display change, from initial sync to death.
 */
namespace DALROVO
{
    internal enum BossHealthVisualChange
    {
        InitialSync,
        Unchanged,
        SameLayerDamage,
        SameLayerHealing,
        LayerLost,
        LayerGained,
        Death,
    }
}
