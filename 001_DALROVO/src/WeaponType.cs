/*
 * Primary = 0 and Secondary = 1, so the default is Primary.
 */
namespace DALROVO
{
    public enum WeaponType
    {
        Primary,
        Secondary,
    }
}
