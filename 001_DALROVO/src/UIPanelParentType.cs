/*
 * Panel parent kinds, from None = 0 to Singleton = 3.
 */
namespace DALROVO
{
    public enum UIPanelParentType
    {
        None,
        Screen,
        Overlay,
        Singleton
    };
}
