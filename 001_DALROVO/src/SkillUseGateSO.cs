/*
 * Abstract base for assets that decide whether an owner may use a skill.
 */
namespace DALROVO
{
    /// <summary>
    /// 技能使用条件。
    /// </summary>
    public abstract class SkillUseGateSO : UnityEngine.ScriptableObject
    {
        public abstract bool CanUse(CoreSystem.Core owner);
    }
}
