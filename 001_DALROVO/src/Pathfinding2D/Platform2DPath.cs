using System.Collections.Generic;
using UnityEngine;

namespace TelnoLio.Pathfinding2D
{
    /// <summary>
    /// A followed route: its move commands and the index of the one in progress.
    /// </summary>
    public sealed class Platform2DPath
    {
        public List<MoveCommand> Commands { get; }
        public int CurrentIndex { get; internal set; }
        public PathStatus Status { get; }
        public PlatformPathCompletionKind CompletionKind { get; }
        public Vector3 StartPosition { get; }
        public Vector3 EndPosition { get; }
        public long GraphRevision { get; }

        /// <summary>
        /// True once every command has been followed. Whether the route ends at the goal itself
        /// or at the reachable point nearest to it is told by CompletionKind.
        /// </summary>
        public bool IsComplete => CurrentIndex >= Commands.Count;

        public Platform2DPath(List<MoveCommand> commands, PlatformPathCompletionKind completionKind, Vector3 startPosition,
            Vector3 endPosition, long graphRevision)
        {
            Commands = commands ?? new List<MoveCommand>();
            CompletionKind = completionKind;
            Status = completionKind == PlatformPathCompletionKind.ReachedGoal ? PathStatus.Found
                : completionKind == PlatformPathCompletionKind.BestReachablePrefix ? PathStatus.Partial : PathStatus.NotFound;
            StartPosition = startPosition;
            EndPosition = endPosition;
            GraphRevision = graphRevision;
        }

        public MoveCommand? GetCurrentCommand() =>
            CurrentIndex >= 0 && CurrentIndex < Commands.Count ? Commands[CurrentIndex] : (MoveCommand?)null;

        public override string ToString() => string.Join(" | ", Commands);
    }
}
