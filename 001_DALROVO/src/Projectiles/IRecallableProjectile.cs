namespace DALROVO.Projectiles
{
    /// <summary>
    /// Opt-in behavior for projectile abilities that can be withdrawn from the world.
    /// A return of false means the projectile is not in a state that allows recall.
    /// </summary>
    public interface IRecallableProjectile
    {
        /// <summary>
        /// Recall acts on projectiles by group name.
        /// </summary>
        string RecallGroup { get; }
        bool TryRecall();
    }
}
