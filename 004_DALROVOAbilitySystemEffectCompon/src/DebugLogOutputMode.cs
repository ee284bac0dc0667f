
/*
 * Chooses whether debug output goes to TALVOLIXDebug or Unity's Debug.
 */
namespace DALROVO.AbilitySystem.EffectComponents
{
    public enum DebugLogOutputMode
    {
        TALVOLIXDebug,
        UnityDebug
    }
}
