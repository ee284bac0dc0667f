/*
 * Serializable structs that pair a weapon attack state with a projectile level or a float, plus
 * the state enum itself.
 */
namespace DALROVO.Weapons
{
    [System.Serializable]
    public struct WeaponStateLevel
    {
        public WeaponStateType AttackState;
        public int ProjectileLevel;
    }

    [System.Serializable]
    public struct WeaponStateVector
    {
        public WeaponStateType AttackState;
        public float Value;
    }


    public enum WeaponStateType
    {
        /// <summary>
        /// normal is the implicit 0 value, so an unassigned AttackState field defaults to it.
        /// </summary>
        normal, //주력기
        execute, //처형
        aerial,//공중기
        chargeExtra, //추가충전
        charge,// 충전기
        accurate, //정밀기
        accurateExtra, // 추가 정밀기
    }
}
