/*
 * A Unity component that holds a platform graph generator and a pathfinder and reports whether
 * navigation can run. Bind sets both references and passes the pathfinder to the backend registry.
 * EnsureOn fetches or adds the component on a GameObject. GetReadinessResult checks the pathfinder
 * first, then the generator, generation and committed snapshot, then node count.
 * GetCurrentCommandFrame combines the pathfinder's current move command with the target of the
 * next traversal command further along its path.
 */
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using TelnoLio.Pathfinding2D;

namespace DALROVO.PlatformNavigation
{
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public sealed class PlatformNavigationService : MonoBehaviour
    {
        [SerializeField] private PlatformGraphGenerator graphGenerator;
        [SerializeField] private Platform2DPathfinder pathfinder;

        internal PlatformGraphGenerator GraphGenerator => graphGenerator;
        internal Platform2DPathfinder Pathfinder => pathfinder;
        public bool HasGraph => graphGenerator != null;
        public bool HasPathfinder => pathfinder != null;
        /// <summary>
        /// Matches the conditions for a Success readiness result, except that a missing pathfinder
        /// is not checked.
        /// </summary>
        public bool IsGraphReady => graphGenerator != null
            && graphGenerator.IsGenerated
            && graphGenerator.Nodes.Count > 0
            && graphGenerator.HasCommittedSearchSnapshot;
        public int NodeCount => graphGenerator != null ? graphGenerator.Nodes.Count : 0;
        public int LinkCount => graphGenerator != null ? graphGenerator.Links.Count : 0;

        /// <summary>
        /// Reuses an existing component so repeated calls never stack duplicates; Unity's bool
        /// conversion also treats a destroyed component as missing.
        /// </summary>
        public static PlatformNavigationService EnsureOn(GameObject host)
        {
            PlatformNavigationService service = host.GetComponent<PlatformNavigationService>();
            if (!service)
                service = host.AddComponent<PlatformNavigationService>();
            return service;
        }

        /// <summary>
        /// Besides storing both references, passes the pathfinder to the shared backend registry.
        /// </summary>
        internal void Bind(PlatformGraphGenerator graphGenerator, Platform2DPathfinder pathfinder)
        {
            this.graphGenerator = graphGenerator;
            this.pathfinder = pathfinder;
            PlatformNavigationBackendRegistry.Configure(pathfinder);
        }

        /// <summary>
        /// The order of the checks decides the status: a missing pathfinder is reported before a
        /// missing graph, an ungenerated graph or uncommitted snapshot gives
        /// GraphGenerationRequired, and an empty node list gives MissingGraph. Only Success carries
        /// the live command frame, and both vectors are always zero.
        /// </summary>
        public PlatformNavigationQueryResult GetReadinessResult(string reason = "")
        {
            if (pathfinder == null)
                return PlatformNavigationQueryResult.MissingPathfinder(reason);
            if (graphGenerator == null)
                return PlatformNavigationQueryResult.MissingGraph(reason);
            if (!graphGenerator.IsGenerated || !graphGenerator.HasCommittedSearchSnapshot)
            {
                return new PlatformNavigationQueryResult(
                    PlatformNavigationPathStatus.GraphGenerationRequired,
                    false,
                    Vector2.zero,
                    Vector2.zero,
                    PlatformNavigationCommandFrame.Empty,
                    reason);
            }
            if (graphGenerator.Nodes.Count == 0)
                return PlatformNavigationQueryResult.MissingGraph(reason);
            return new PlatformNavigationQueryResult(
                PlatformNavigationPathStatus.Success,
                true,
                Vector2.zero,
                Vector2.zero,
                GetCurrentCommandFrame(),
                reason);
        }

        /// <summary>
        /// Returns the empty frame when there is no pathfinder or no current command.
        /// </summary>
        public PlatformNavigationCommandFrame GetCurrentCommandFrame()
        {
            if (pathfinder == null)
                return PlatformNavigationCommandFrame.Empty;
            MoveCommand? command = pathfinder.GetCurrentCommand();
            if (!command.HasValue)
                return PlatformNavigationCommandFrame.Empty;
            bool hasTraversalTarget = TryGetNextTraversalTarget(out Vector2 traversalTarget);
            return PlatformNavigationTypeMapper.FromMoveCommand(
                command.Value,
                hasTraversalTarget,
                traversalTarget);
        }

        public void ClearPath()
        {
            pathfinder?.ClearPath();
        }

        /// <summary>
        /// Scans only commands after CurrentIndex and returns the x and y of the first traversal
        /// command's target.
        /// </summary>
        private bool TryGetNextTraversalTarget(out Vector2 target)
        {
            target = Vector2.zero;
            Platform2DPath path = pathfinder != null ? pathfinder.CurrentPath : null;
            if (path?.Commands == null)
                return false;
            for (int index = path.CurrentIndex + 1; index < path.Commands.Count; index++)
            {
                MoveCommand command = path.Commands[index];
                if (!IsTraversalCommand(command.CommandType))
                    continue;
                target = new Vector2(command.Target.x, command.Target.y);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Exactly three command types count as traversal: TraversalMove, PlatformDrop and
        /// PlatformJump.
        /// </summary>
        private static bool IsTraversalCommand(MoveCommandType commandType)
        {
            return commandType == MoveCommandType.TraversalMove
                || commandType == MoveCommandType.PlatformDrop
                || commandType == MoveCommandType.PlatformJump;
        }
    }
}
