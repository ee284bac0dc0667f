/*
 * Normal = 0 and Giant = 1; the semicolon after the enum is legal and has no effect.
 */
namespace DALROVO.CoreSystem
{
    public enum ObjectKnockBackTypes
    {
        Normal,
        Giant
    };
}
