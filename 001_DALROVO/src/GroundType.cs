/*
 * Three ground kinds, with BaseGround as the zero default.
 */
namespace DALROVO
{
    public enum GroundType
    {
        BaseGround,
        Grass,
        Water
    }
}
