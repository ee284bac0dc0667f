using DALROVO.AbilitySystem;

namespace DALROVO.CoreSystem
{
    /// <summary>
    /// A card synergy unlocked or lost, with the install reason its abilities are added under.
    /// </summary>
    public readonly struct SynergyMutationContext
    {
        public SynergyMutationContext(CardSynergyDataSO synergyData, AbilityInstallReason installReason)
        {
            SynergyData = synergyData;
            InstallReason = installReason;
        }

        public CardSynergyDataSO SynergyData { get; }
        public AbilityInstallReason InstallReason { get; }
    }
}
