using BehaviorDesigner.Runtime.Tasks;

namespace AI.Tasks
{
    /// <summary>
    /// Base of the enemy behaviour-tree conditions.
    /// </summary>
    public abstract class EnemyConditional : Conditional
    {
    }
}
