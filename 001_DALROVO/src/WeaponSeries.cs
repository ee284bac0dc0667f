/*
 * Lists weapon series with implicit values from None = 0 upward, so Katana is 1 and
 * Primary_CardMaster, the last, is 35.
 */
namespace DALROVO
{
    public enum WeaponSeries
    {
        /// <summary>
        /// Values come from position, so inserting or reordering members shifts every later value,
        /// and Unity stores enum fields as these integers.
        /// </summary>
        None,
        Katana,
        Spear,
        EvilEye,
        Sakura,
        TwinBlade,
        Yoto,
        BloodMagicRepeating,
        Bow,
        BubblesGun,
        Gatling,
        Glock,
        LightingStaff,
        MagicSniper,
        ShotGun,
        Sniper,
        DE_Gun,
        ClusterBomb,
        Grenade,
        Kunai,
        Parry_BM,
        Parry_Katana,
        Revolver,
        Secondary_MedicalKit,
        Secondary_ShieldBattery,
        Secondary_Shuriken,
        V_Sword,
        Ying_Scythe,
        FS_Sword,
        IP_Sword,
        Sifu_Sword,
        Kusanagi,
        Secondary_Mines,
        Primary_HollowKnights,
        Secondary_Shooting,
        Primary_CardMaster,
    }
}
