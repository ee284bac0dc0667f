/*
 * Four small enums for an attack telegraph: how its line ends, whether a hit stops it or passes
 * through, its line style and its shape, each starting at 0.
 */
namespace DALROVO.FSMSystem
{
    public enum AttackTelegraphEndKind
    {
        Open,
        Surface,
        Target
    }

    public enum AttackTelegraphHitMode
    {
        StopAtFirstHit,
        Penetrate
    }

    public enum AttackTelegraphLineStyle
    {
        Laser,
        Dashed,
        Chevron,
        Dots,
        Braid
    }

    public enum AttackTelegraphShape
    {
        Line,
        Circle,
        Band,
        Cone
    }
}
