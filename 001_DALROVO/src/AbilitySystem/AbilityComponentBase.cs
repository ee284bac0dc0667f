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
        /// <summary>
        /// The name of the object that installed the ability (a card, relic or weapon asset): the
        /// key of the buffs that the ability gives. Empty without a source.
        /// </summary>
        protected string spawnName;
        protected object owner;
        protected AbilityInstallReason installReason;

        public virtual void Initialize(object source, Core core, AbilityDataSO dataSo, ComponentData data, object owner, AbilityInstallReason installReason)
        {
            spawnSource = source;
            spawnName = source is UnityEngine.Object unityObject
                ? (unityObject ? unityObject.name : string.Empty)
                : source?.ToString() ?? string.Empty;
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
