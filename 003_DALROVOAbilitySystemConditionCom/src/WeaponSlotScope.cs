/*
 * Lists which weapon slots an ability check covers: any, primary or secondary.
 */
namespace DALROVO.AbilitySystem.ConditionComponents
{
    /// <summary>
    /// 限定能力判断的武器槽位范围。
    /// </summary>
    public enum WeaponSlotScope
    {
        Any,
        Primary,
        Secondary
    }
}
