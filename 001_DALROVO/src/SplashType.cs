/*
 * Four splash kinds, from Pixel = 0 to Defeat_1 = 3.
 */
namespace DALROVO
{
    public enum SplashType
    {
        Pixel,
        Intro,
        Defeat_0,
        Defeat_1,
    };
}
