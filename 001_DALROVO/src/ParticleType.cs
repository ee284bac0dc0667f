/*
 * Three particle kinds: GameObject, ParticleSystem and Animator, numbered 0 to 2.
 */
namespace DALROVO
{
    public enum ParticleType
    {
        GameObject,
        ParticleSystem,
        Animator
    }
}
