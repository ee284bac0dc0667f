/*
 * Parry kinds with implicit values, from None = 0 through IsProjectile = 4, so an unset value
 * reads as None.
 */
namespace DALROVO.CoreSystem
{
    public enum ParryType
    {
        None,
        /// <summary>成功格挡敌方射击（ParryWeaponEvent 标记的命中框）</summary>
        ParryWeapon,
        /// <summary>与敌方近战攻击交接（拍击）</summary>
        MeleeAttack,
        /// <summary>与敌方攻击交接（超级装甲）</summary>
        SuperArmorAttack,
        /// <summary>格反敌方投射物成功</summary>
        IsProjectile
    }
}
