/*
 * Applies poise damage to the owning core: registered modifiers transform the incoming data, the
 * result is subtracted from the Poise stat, and a static event reports the core with the final
 * data.
 */
using System;
using DALROVO.Modifiers;
using DALROVO.Utilities.Interfaces;

namespace DALROVO.CoreSystem
{
    /// <summary>
    /// 角色受到架势伤害
    /// </summary>
    public class PoiseDamageReceiver : CoreComponent
    {
        private Stats stats;

        public ModifierContainer<PoiseDamageModifier, PoiseDamageData> PoiseDamageModifiers { get; } =
            new ModifierContainer<PoiseDamageModifier, PoiseDamageData>();

        public static event Action<Core, PoiseDamageData> OnPoiseDamage;

        protected override void Awake()
        {
            base.Awake();
            stats = core.GetCoreComponent<Stats>();
        }

        public void PoiseDamage(PoiseDamageData data)
        {
            // Broken cores ignore poise damage entirely, and no event is raised.
            if (stats.IsBreak) return;

            var damageData = data;

            // 修饰器处理
            damageData = PoiseDamageModifiers.ApplyModifiers(damageData);

            // 扣除架势
            stats.DecreaseCurrent(StatType.Poise, damageData.PoiseDamageAmount);

            OnPoiseDamage?.Invoke(core, damageData);
        }
    }
}
