/*
 * Seven cursor styles with explicit values 0 to 6, so reordering the lines keeps their numbers.
 */
namespace DALROVO
{
    public enum CursorStylePreference
    {
        POBClassic = 0,
        SystemDefault = 1,
        POBModern = 2,
        BloodThorn = 3,
        MoonShard = 4,
        EmberForge = 5,
        VoidRune = 6
    }
}
