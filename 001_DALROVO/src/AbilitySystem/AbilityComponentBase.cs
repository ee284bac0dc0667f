using DALROVO.CoreSystem;

namespace DALROVO.AbilitySystem
{
    /// <summary>
    /// Shared state of trigger, condition and effect components: the typed data, the Core that
    /// holds the ability, the ability's SO, the object that installed it and its owner. Initialize
    /// fills them before OnAdd; OnAdd and OnRemove do nothing unless overridden.
    /// </summary>
    public abstract class AbilityComponentBase<T> : IAbilityComponentBase where T : ComponentData
    {
        protected T data;
        protected Core core;
        protected AbilityDataSO abilityDataSo;
        protected object spawnSource;
        protected object owner;
        protected AbilityInstallReason installReason;

        public virtual void Initialize(object source, Core core, AbilityDataSO dataSo, ComponentData data, object owner, AbilityInstallReason installReason)
        {
            spawnSource = source;
            this.core = core;
            abilityDataSo = dataSo;
            this.data = (T)data;
            this.owner = owner;
            this.installReason = installReason;
        }

        public virtual void OnAdd() { }

        public virtual void OnRemove() { }
    }
}
