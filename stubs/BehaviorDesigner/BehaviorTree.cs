// Stand-in for Opsive's Behavior Designer (BehaviorDesigner.Runtime): the tree component. Its tasks
// (set in the editor in Unity, here through Tasks) run as one sequence, one tick a frame: a task
// starts, updates while Running, and ends; Success moves on to the next, Failure ends the run.
using System.Collections.Generic;
using BehaviorDesigner.Runtime.Tasks;
using UnityEngine;

namespace BehaviorDesigner.Runtime
{
    public abstract class Behavior : MonoBehaviour
    {
        public bool StartWhenEnabled = true;
        public bool RestartWhenComplete;

        /// <summary>The root sequence of tasks.</summary>
        public List<Task> Tasks = new List<Task>();

        private bool awoken, running, started;
        private int current = -1;

        /// <summary>Inactive until started; Running while ticking; then the run's Success or Failure.</summary>
        public TaskStatus ExecutionStatus { get; private set; }

        protected virtual void Start()
        {
            if (StartWhenEnabled)
                EnableBehavior();
        }

        /// <summary>Starts the tree, or resumes it where DisableBehavior paused it.</summary>
        public void EnableBehavior()
        {
            if (!awoken)
            {
                awoken = true;
                foreach (Task task in Tasks)
                    task.Bind(this);
                foreach (Task task in Tasks)
                    task.OnAwake();
            }
            if (!running && ExecutionStatus != TaskStatus.Running)
                current = -1;
            running = true;
            ExecutionStatus = TaskStatus.Running;
        }

        /// <summary>Pauses the tree: the running task is kept and goes on at the next EnableBehavior.</summary>
        public void DisableBehavior() => running = false;

        protected virtual void Update()
        {
            if (running)
                Tick();
        }

        /// <summary>
        /// One tick: tasks are started, updated and ended in turn until one is Running, one fails, or
        /// the sequence is done.
        /// </summary>
        public void Tick()
        {
            while (true)
            {
                if (current < 0) { current = 0; started = false; }
                if (current >= Tasks.Count) { Finish(TaskStatus.Success); return; }
                Task task = Tasks[current];
                if (!started) { started = true; task.OnStart(); }
                TaskStatus status = task.OnUpdate();
                if (status == TaskStatus.Running)
                    return;
                task.OnEnd();
                started = false;
                if (status != TaskStatus.Success) { Finish(status); return; }
                current++;
            }
        }

        private void Finish(TaskStatus status)
        {
            current = -1;
            if (RestartWhenComplete)
                return;
            running = false;
            ExecutionStatus = status;
        }
    }

    public class BehaviorTree : Behavior { }
}
