// Stand-in for Opsive's Behavior Designer (BehaviorDesigner.Runtime.Tasks): the task base classes
// that a BehaviorTree runs through OnAwake, OnStart, OnUpdate and OnEnd.
using UnityEngine;

namespace BehaviorDesigner.Runtime.Tasks
{
    public enum TaskStatus { Inactive, Failure, Success, Running }

    public abstract class Task
    {
        protected GameObject gameObject;
        protected Transform transform;

        public Behavior Owner { get; private set; }

        internal void Bind(Behavior owner)
        {
            Owner = owner;
            gameObject = owner.gameObject;
            transform = owner.transform;
        }

        public virtual void OnAwake() { }
        public virtual void OnStart() { }
        public virtual TaskStatus OnUpdate() => TaskStatus.Success;
        public virtual void OnEnd() { }
        public virtual void OnReset() { }
    }

    public abstract class Action : Task { }

    public abstract class Conditional : Task { }
}
