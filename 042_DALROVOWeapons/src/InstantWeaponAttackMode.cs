/*
 * Lists three attack modes, normal, charge and accurate charge, each with an Inspector display
 * name.
 */
using DALROVO;
using UnityEngine;

namespace DALROVO.Weapons
{
    //过程攻击模式
    public enum InstantWeaponAttackMode
    {
        [InspectorName("普通攻击")] Normal,     //普通攻击
        [InspectorName("蓄力攻击")] Charge,     //蓄力攻击
        [InspectorName("精准蓄力攻击")] AccurateCharge,  //精准攻击

    }
}
