namespace DALROVO.AbilitySystem
{
    /// <summary>
    /// Narrows which receiver a DynamicScaleEffect reaches; ContextDefault dispatches by its
    /// targets, ProjectileSource scales the projectile that triggered the run.
    /// </summary>
    public enum DynamicScaleSelection
    {
        ContextDefault,
        ProjectileSource,
        SpawnedProjectiles,
        AuraOwnedByAbility,
        DamageAbilityInSameExecution
    }
}
