namespace DALROVO.AbilitySystem
{
    /// <summary>
    /// Marks a trigger that fires when the ability is added. On a persistent restore such a
    /// trigger is not added, so it does not fire a fresh run; the saved effect is reapplied
    /// instead.
    /// </summary>
    public interface IRestoreOnAddTrigger
    {
    }
}
