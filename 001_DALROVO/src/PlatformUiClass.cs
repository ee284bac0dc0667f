/*
 * Three UI classes: Desktop as 0, then SteamDeck, then Mobile.
 */
namespace DALROVO
{
    public enum PlatformUiClass
    {
        Desktop,
        SteamDeck,
        Mobile,
    }
}
