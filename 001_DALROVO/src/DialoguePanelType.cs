/*
 * Two panel kinds: Normal as 0 and the default, then Alert.
 */
namespace DALROVO
{
    public enum DialoguePanelType
    {
        Normal,
        Alert,
    }
}
