/*
 * The kinds of presentation; the player uses the kind when naming the root object.
 */
namespace TelnoLio.TCE.Presentation
{
    public enum TcePresentationStyle
    {
        GhostLegacy,
        Shadow,
        Mesh
    }
}
