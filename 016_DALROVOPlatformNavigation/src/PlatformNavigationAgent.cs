using UnityEngine;
using TelnoLio.Pathfinding2D;

namespace DALROVO.PlatformNavigation
{
	/// <summary>
	/// Movement adapter layer that wraps Platform2DPathfinder for character
	/// locomotion consumption. It hides movement-specific advancement detail and
	/// manages pathfinder state lifecycle.
	///
	/// This layer is for movement consumption only. It does not expose
	/// debug visualization details.
	/// </summary>
	public sealed class PlatformNavigationAgent
	{
			private const int MaxAdvancePerUpdate = 4;
			private const float WalkCompletionTolerance = 0.3f;
			private const float WalkCompletionVerticalTolerance = 0.35f;
			private const float PendingTargetChangeThreshold = 0.25f;

		/// <summary>
		/// Host carrying the agent components and the pathfinder instance.
		/// </summary>
		private GameObject host;

		/// <summary>
		/// Navigation graph generator used by the pathfinder.
		/// </summary>
		private PlatformGraphGenerator graphGenerator;

		/// <summary>
		/// Command currently authoritative for movement consumption.
		/// </summary>
		private MoveCommand? currentCommand;

		private PlatformPathSearchHandle pendingPathHandle;
		private PlatformPathQueryResult completedPathQuery;
		private long pendingRequestRevision;
		private long pendingGraphRevision;
		private Vector3 pendingTarget;
		private bool hasRequestContext;
		private long requestedGraphRevision;
		private Vector3 requestedTarget;

		/// <summary>
		/// Pathfinder that supplies path and movement-command data.
		/// </summary>
		internal Platform2DPathfinder Pathfinder { get; private set; }

		/// <summary>
		/// Current path owned by the pathfinder.
		/// </summary>
		internal Platform2DPath CurrentPath => Pathfinder != null
			? Pathfinder.CurrentPath
			: null;

		/// <summary>
		/// Exposes the current movement command for runtime movement checks.
		/// </summary>
		internal MoveCommand? CurrentCommand => currentCommand;

		/// <summary>
		/// Immutable movement frame for the current command. Consume this instead of
		/// independently reading Target, FacingDirection, and jump data from the raw command.
		/// </summary>
		internal PlatformNavigationCommandFrame CurrentFrame { get; private set; }

		/// <summary>
		/// Identity revision for current commands that may intentionally repeat.
		/// </summary>
		internal int CommandRevision { get; private set; }

		/// <summary>
		/// True only when the pathfinder currently owns a validated path.
		/// </summary>
		internal bool HasValidPath => Pathfinder != null && Pathfinder.HasValidPath;

		/// <summary>
		/// True while an asynchronous path request is in flight or awaiting
		/// main-thread commitment.
		/// </summary>
		internal bool HasPendingPathQuery => pendingPathHandle != null || completedPathQuery != null;

		/// <summary>
		/// Reports whether a changed route command has not been evaluated by an
		/// appropriate movement consumer yet.
		/// </summary>
		internal bool HasUnexecutedCommand(PlatformNavigationCommandType commandType, int executedRevision)
		{
			return CurrentFrame.CommandType == commandType && CommandRevision != executedRevision;
		}

		/// <summary>
		/// Initializes host and graph binding.
		/// Creates the pathfinder component if needed.
		/// </summary>
		internal bool Initialize(GameObject host, PlatformGraphGenerator graphOverride = null)
		{
			if (!host)
			{
				return false;
			}

			this.host = host;
			graphGenerator = graphOverride;

			return EnsureGraphBinding();
		}

		/// <summary>
		/// Updates path state.
		///
		/// Skips while airborne with a traversal command.
		/// Ensures the graph binding is valid.
		/// Clears state near the target.
		/// Requests a new path only when needed.
		/// Advances commands that are already passed.
		/// Updates the exposed command.
		/// </summary>
		internal bool UpdatePath(
			Vector3 position,
			Vector3 target,
			bool isGrounded,
			float minPathDistance)
		{
			using (PlatformNavigationDiagnostics.Measure(PlatformNavigationMetricKind.AgentUpdate))
			{
				return UpdatePathCore(position, target, isGrounded, minPathDistance);
			}
		}

		/// <summary>
		/// Refreshes command advancement/facing between path policy updates.
		/// This uses the already validated path and must never perform
		/// a path search on the movement hot path.
		/// </summary>
		internal bool RefreshCurrentCommand(Vector3 position, bool isGrounded)
		{
			if (HasPendingPathQuery || Pathfinder == null || !Pathfinder.HasValidPath)
			{
				return CurrentFrame.HasCommand;
			}

			if (!isGrounded && currentCommand.HasValue && IsTraversal(currentCommand.Value.CommandType))
			{
				return true;
			}

			Platform2DPath path = CurrentPath;
			int commandIndexBefore = path?.CurrentIndex ?? -1;
			AdvanceCompletedCommands(position, isGrounded);
			bool advanced = path != null && path.CurrentIndex != commandIndexBefore;
			SetCurrentCommand(Pathfinder.GetCurrentCommand(), advanced);
			return CurrentFrame.HasCommand;
		}

		private bool UpdatePathCore(
			Vector3 position,
			Vector3 target,
			bool isGrounded,
			float minPathDistance)
		{
			// A pending or completed query is dropped when the graph revision moves or the target
			// drifts more than PendingTargetChangeThreshold; this runs before the airborne early
			// return so stale searches are cancelled even mid-jump.
			if (pendingPathHandle != null || completedPathQuery != null)
			{
				if (graphGenerator == null ||
					pendingGraphRevision != graphGenerator.GraphRevision ||
					Vector2.Distance(pendingTarget, target) > PendingTargetChangeThreshold)
				{
					CancelPendingPathQuery();
				}
			}

			if (!isGrounded && currentCommand.HasValue && IsTraversal(currentCommand.Value.CommandType))
			{
				return true;
			}

			if (!EnsureGraphBinding() || !graphGenerator.IsGenerated)
			{
				ResetRuntimeState();
				return false;
			}

			if (Vector2.Distance(position, target) < Mathf.Max(0f, minPathDistance))
			{
				ResetRuntimeState();
				return false;
			}

			Platform2DPath pathBefore = CurrentPath;
			int commandIndexBefore = pathBefore?.CurrentIndex ?? -1;

			// Repeated after EnsureGraphBinding, which may have just resolved graphGenerator, so
			// the revision check now runs against the bound generator.
			if (pendingPathHandle != null || completedPathQuery != null)
			{
				if (pendingGraphRevision != graphGenerator.GraphRevision ||
					Vector2.Distance(pendingTarget, target) > PendingTargetChangeThreshold)
				{
					CancelPendingPathQuery();
				}
			}

			PlatformPathResult pathResult;
			bool appliedPathResult = TryApplyCompletedPathQuery(out pathResult);
			// A fresh request is also wanted with a valid path when no request has been made since
			// the last reset, the graph revision changed, or the target moved more than 0.25 units
			// from the last requested one.
			bool requestReplacementForGenerationChange = !hasRequestContext ||
				requestedGraphRevision != graphGenerator.GraphRevision ||
				Vector2.Distance(requestedTarget, target) > PendingTargetChangeThreshold;

			// No new search is submitted while one is in flight or when a completed result was
			// just committed in this update.
			if (!appliedPathResult && pendingPathHandle == null &&
				(!Pathfinder.HasValidPath || requestReplacementForGenerationChange))
			{
				// request-path submit
				PlatformNavigationDiagnostics.RecordPathRequestSubmitted(
					PlatformNavigationPathRequestKind.Agent);
				PlatformPathQuerySubmission submission;
				using (PlatformNavigationDiagnostics.Measure(
					PlatformNavigationMetricKind.AgentPathRequest))
				{
					submission = Pathfinder.SubmitPathQuery(
						new PlatformPathRequest(position, target, false, true, 1.5f, null),
						HandlePathQueryCompleted);
				}

				// The request context is recorded for both accepted and immediate submissions, so
				// the next update compares against this target even if the search finished
				// synchronously.
				hasRequestContext = true;
				requestedGraphRevision = graphGenerator.GraphRevision;
				requestedTarget = target;

				if (submission.Kind == PlatformSearchSubmissionKind.Accepted)
				{
					pendingPathHandle = submission.Handle;
					pendingRequestRevision = submission.Handle.RequestRevision;
					pendingGraphRevision = graphGenerator.GraphRevision;
					pendingTarget = target;
				}
				else
				{
					PlatformPathQueryResult query = submission.ImmediateResult;
					pathResult = query.PathResult;
					appliedPathResult = Pathfinder.TryCommitPathQueryResult(query);
					PlatformNavigationDiagnostics.RecordPathResult(
						PlatformNavigationPathRequestKind.Agent,
						appliedPathResult ? pathResult : CreateStaleCompletion(pathResult));
				}
			}

			if (!Pathfinder.HasValidPath)
			{
				// With a search in flight, the old state is kept rather than cleared, so the
				// character is not reset while waiting.
				if (pendingPathHandle != null)
				{
					return false;
				}

				ResetRuntimeState();
				return false;
			}

			AdvanceCompletedCommands(position, isGrounded);

			Platform2DPath pathAfter = CurrentPath;
			int commandIndexAfter = pathAfter?.CurrentIndex ?? -1;
			// A new path instance counts as a change even if its index matches the old one, such
			// as 0 and 0.
			bool commandIndexChanged = pathAfter != pathBefore || commandIndexAfter != commandIndexBefore;
			// A committed result whose request started bumps CommandRevision even when the first
			// command equals the previous one, so consumers re-run a repeated command.
			bool commandInstanceChanged = (appliedPathResult && pathResult.RequestStarted) || commandIndexChanged;
			SetCurrentCommand(Pathfinder.GetCurrentCommand(), commandInstanceChanged);
			return CurrentFrame.HasCommand;
		}

		private void AdvanceCompletedCommands(Vector3 position, bool isGrounded)
		{
			// Capped at MaxAdvancePerUpdate steps per call, so a position past several short steps
			// skips at most four of them in one update.
			for (int attempt = 0; attempt < MaxAdvancePerUpdate; attempt++)
			{
				MoveCommand? current = Pathfinder.GetCurrentCommand();
				// The pathfinder's own completion test is widened by a walk check that also
				// accepts overshoot.
				bool commandComplete = Pathfinder.IsCurrentCommandComplete(position, isGrounded) ||
					(current.HasValue && IsWalkCommandReachedOrPassed(current.Value, position, isGrounded));

				if (!commandComplete)
				{
					break;
				}

				Pathfinder.AdvanceToNextCommand();

				// Stops once the path has no command left, so AdvanceToNextCommand is not called
				// past the end.
				if (!Pathfinder.GetCurrentCommand().HasValue)
				{
					break;
				}
			}
		}

		private static bool IsWalkCommandReachedOrPassed(MoveCommand command, Vector3 position, bool isGrounded)
		{
			if (!isGrounded || command.CommandType != MoveCommandType.Walk)
			{
				return false;
			}

			// A walk only counts on roughly the same height, within 0.35 units, so a target on a
			// platform above or below is not taken as reached.
			if (Mathf.Abs(command.Target.y - position.y) > WalkCompletionVerticalTolerance)
			{
				return false;
			}

			float deltaX = command.Target.x - position.x;

			if (Mathf.Abs(deltaX) <= WalkCompletionTolerance)
			{
				return true;
			}

			// Overshoot check: facing right with the target behind, for example a target x of 5
			// and a position x of 5.5, gives deltaX -0.5, which counts as passed. A facing of zero
			// never counts as passed beyond the tolerance.
			if (command.FacingDirection > 0)
			{
				return deltaX < 0f;
			}

			if (command.FacingDirection < 0)
			{
				return deltaX > 0f;
			}

			return false;
		}

		internal void SetCurrentCommand(MoveCommand? command, bool commandInstanceChanged = false)
		{
			// The revision increments on any content change or forced instance change; consumers
			// compare it against their last executed revision in HasUnexecutedCommand.
			if (commandInstanceChanged || !CommandsEqual(currentCommand, command))
			{
				CommandRevision++;
			}

			currentCommand = command;
			CurrentFrame = command.HasValue
				? PlatformNavigationTypeMapper.FromMoveCommand(command.Value)
				: PlatformNavigationCommandFrame.Empty;
		}

		internal void ResetRuntimeState()
		{
			CancelPendingPathQuery();
			hasRequestContext = false;
			requestedGraphRevision = 0L;
			requestedTarget = Vector3.zero;

			Pathfinder?.ClearPath();
			SetCurrentCommand(null);
		}

		private void HandlePathQueryCompleted(PlatformPathQueryResult result)
		{
			// Callbacks from cancelled or superseded requests carry an old revision and are
			// ignored; CancelPendingPathQuery zeroes the expected revision.
			if (result == null || result.RequestRevision != pendingRequestRevision)
			{
				return;
			}

			completedPathQuery = result;
			pendingPathHandle = null;
			pendingRequestRevision = 0L;
		}

		private bool TryApplyCompletedPathQuery(out PlatformPathResult pathResult)
		{
			PlatformPathQueryResult query = completedPathQuery;
			// The completed result is consumed exactly once, whether or not the commit succeeds.
			completedPathQuery = null;

			if (query == null)
			{
				pathResult = default;
				return false;
			}

			pathResult = query.PathResult;
			bool applied = Pathfinder.TryCommitPathQueryResult(query);
			PlatformNavigationDiagnostics.RecordPathResult(
				PlatformNavigationPathRequestKind.Agent,
				applied ? pathResult : CreateStaleCompletion(pathResult));
			return applied;
		}

		/// <summary>
		/// Results that the pathfinder refused to commit are logged as a GenerationMismatch failure
		/// marked delivered stale, keeping the original endpoints and path.
		/// </summary>
		private static PlatformPathResult CreateStaleCompletion(PlatformPathResult source)
		{
			return PlatformPathResult.Failed(
				PlatformPathFailureReason.GenerationMismatch,
				source.Start,
				source.OriginalTarget,
				source.ResolvedTarget,
				source.Path,
				deliveredStale: true);
		}

		private void CancelPendingPathQuery()
		{
			// Clears the local handle and the pathfinder side, so no late completion can be
			// applied.
			pendingPathHandle?.Cancel();
			pendingPathHandle = null;
			pendingRequestRevision = 0L;
			pendingGraphRevision = 0L;
			completedPathQuery = null;
			Pathfinder?.CancelPendingPathQuery();
		}

		/// <summary>
		/// True if a traversal command lies within the lookAhead window
		/// starting at the current command.
		/// </summary>
		internal bool HasPendingTraversal(int lookAhead = 3)
		{
			Platform2DPath path = CurrentPath;
			if (path?.Commands == null)
			{
				return false;
			}

			int start = path.CurrentIndex;
			// lookAhead is clamped to at least 1 and to the end of the command list; with index 2,
			// lookAhead 3 and 4 commands, indices 2 and 3 are checked.
			int end = Mathf.Min(start + Mathf.Max(1, lookAhead), path.Commands.Count);

			for (int i = start; i < end; i++)
			{
				if (IsTraversal(path.Commands[i].CommandType))
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// True if a command of the given kind lies within the lookAhead window starting at the
		/// current command. JumpOrFall matches any jump, wall jump or fall.
		/// </summary>
		internal bool HasPendingTraversal(PlatformNavigationCommandType commandType, int lookAhead = 3)
		{
			Platform2DPath path = CurrentPath;
			if (path?.Commands == null)
			{
				return false;
			}

			int end = Mathf.Min(path.CurrentIndex + Mathf.Max(1, lookAhead), path.Commands.Count);
			for (int i = path.CurrentIndex; i < end; i++)
			{
				PlatformNavigationCommandType type = PlatformNavigationTypeMapper.FromMoveCommandType(path.Commands[i].CommandType);
				bool matches = commandType == PlatformNavigationCommandType.JumpOrFall
					? type == PlatformNavigationCommandType.Jump || type == PlatformNavigationCommandType.WallJump ||
					  type == PlatformNavigationCommandType.Fall
					: type == commandType;
				if (matches)
				{
					return true;
				}
			}

			return false;
		}

		private bool EnsureGraphBinding()
		{
			if (!graphGenerator)
			{
				// A missing generator falls back to the shared one; if none resolves, binding
				// fails and UpdatePath resets state.
				if (!PlatformNavigationResolver.TryResolveSharedGraphGenerator(out graphGenerator))
				{
					return false;
				}
			}

			if (!Pathfinder)
			{
				if (!host)
				{
					return false;
				}

				// An existing pathfinder component on the host is reused before a new one is
				// added.
				Pathfinder = host.GetComponent<Platform2DPathfinder>();
				if (!Pathfinder)
				{
					Pathfinder = host.AddComponent<Platform2DPathfinder>();
				}
			}

			if (Pathfinder.GraphGenerator != graphGenerator)
			{
				Pathfinder.SetGraphGenerator(graphGenerator);
			}

			PlatformNavigationBackendRegistry.Configure(Pathfinder);
			return true;
		}

		private static bool CommandsEqual(MoveCommand? left, MoveCommand? right)
		{
			if (!left.HasValue || !right.HasValue)
			{
				return left.HasValue == right.HasValue;
			}

			MoveCommand a = left.Value;
			MoveCommand b = right.Value;

			// Jump velocities and the wall contact are compared with tolerance; the wall contact x
			// is only compared when both commands have an anchor.
			return a.CommandType == b.CommandType &&
				   a.Target == b.Target &&
				   a.FacingDirection == b.FacingDirection &&
				   Mathf.Approximately(a.JumpVelocityX, b.JumpVelocityX) &&
				   Mathf.Approximately(a.JumpVelocityY, b.JumpVelocityY) &&
				   a.HasWallContactAnchor == b.HasWallContactAnchor &&
				   (!a.HasWallContactAnchor || Mathf.Approximately(a.WallContactX, b.WallContactX));
		}

		private static bool IsTraversal(MoveCommandType commandType)
		{
			return commandType == MoveCommandType.Jump ||
				   commandType == MoveCommandType.Fall ||
				   commandType == MoveCommandType.Ladder;
		}
	}
}
