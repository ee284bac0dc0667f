namespace DALROVO.AbilitySystem
{
    /// <summary>
    /// Marks effect data that deals damage, and so can cascade when death listeners run it;
    /// such listeners are kept from re-entering while another one runs.
    /// </summary>
    public interface IDeathCascadeDamageEffectData
    {
    }
}
