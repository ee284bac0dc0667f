/*
 * Carries the collision settings used to test whether a teleport target is free, and turns the
 * collider's size and offset into world-scaled values.
 */
using UnityEngine;

namespace DALROVO
{
	public readonly struct TeleportSafePositionOptions
	{
		public TeleportSafePositionOptions(
			LayerMask blockingMask,
			Vector2 colliderSize,
			Vector2 colliderOffset = default,
			Vector2 colliderScale = default,
			bool ignoreTriggers = true,
			PolygonCollider2D boundary = null,
			LayerMask triggerBlockingMask = default)
		{
			BlockingMask = blockingMask;
			ColliderSize = colliderSize;
			ColliderOffset = colliderOffset;
			// A zero scale component, including the default (0,0), becomes 1, so an omitted scale
			// leaves size and offset unchanged.
			ColliderScale = new Vector2(
				Mathf.Approximately(colliderScale.x, 0f) ? 1f : colliderScale.x,
				Mathf.Approximately(colliderScale.y, 0f) ? 1f : colliderScale.y);
			IgnoreTriggers = ignoreTriggers;
			Boundary = boundary;
			TriggerBlockingMask = triggerBlockingMask;
		}

		public LayerMask BlockingMask { get; }
		public Vector2 ColliderSize { get; }
		public Vector2 ColliderOffset { get; }
		public Vector2 ColliderScale { get; }
		public bool IgnoreTriggers { get; }
		public PolygonCollider2D Boundary { get; }
		public LayerMask TriggerBlockingMask { get; }

		/// <summary>
		/// Uses absolute values with a 0.01 floor, so flipped or zero sizes still give a positive
		/// box. For example, size (1,2) with scale (-2,0.5) gives (2,1).
		/// </summary>
		internal Vector2 WorldColliderSize => new Vector2(
			Mathf.Max(Mathf.Abs(ColliderSize.x * ColliderScale.x), 0.01f),
			Mathf.Max(Mathf.Abs(ColliderSize.y * ColliderScale.y), 0.01f));

		/// <summary>
		/// Keeps the sign, so a flipped scale mirrors the offset. For example, offset (0.5,0) with
		/// scale (-2,1) gives (-1,0).
		/// </summary>
		internal Vector2 WorldColliderOffset => new Vector2(
			ColliderOffset.x * ColliderScale.x,
			ColliderOffset.y * ColliderScale.y);
	}
}
