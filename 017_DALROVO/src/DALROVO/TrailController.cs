/*
 * Keeps a pooled trail effect tidy. On each enable it clears the TrailRenderer and returns the
 * object to the pool once returnToPoolDuration of game time has passed on the chosen domain's
 * clock, or at once when the duration is zero or less. Disabling stops the timer and switches the
 * trail off.
 */
using DALROVO.CoreSystem;
using DALROVO.Utilities.Notifiers;
using UnityEngine;
using DALROVO.AssetsSystem;

namespace DALROVO
{
	public class TrailController : MonoBehaviour
	{
		[SerializeField] private float returnToPoolDuration = 1f;
		[SerializeField] private TimeDomain timeDomain = TimeDomain.Environment;
		[SerializeField] private TrailRenderer trailRenderer;
		private readonly TimerNotifier returnTimer = new TimerNotifier();

		private void Awake()
		{
			// Falls back to a TrailRenderer on this object; if there is none, every trail step is
			// skipped.
			if (trailRenderer == null) trailRenderer = GetComponent<TrailRenderer>();
			returnTimer.OnNotify += ReturnToPool;
		}

		private void OnEnable()
		{
			if (trailRenderer)
			{
				// Old points are cleared while emitting is off and then drawing is turned back on,
				// so a reused trail starts empty at its new position.
				trailRenderer.enabled = false;
				trailRenderer.emitting = false;
				trailRenderer.Clear();
				trailRenderer.enabled = true;
				trailRenderer.emitting = true;
			}

			if (returnToPoolDuration <= 0f)
			{
				ReturnToPool();
				return;
			}

			returnTimer.Start(returnToPoolDuration, GameplayClock.For(timeDomain));
		}

		private void OnDisable()
		{
			returnTimer.Stop();
			if (trailRenderer)
			{
				trailRenderer.emitting = false;
				trailRenderer.Clear();
				trailRenderer.enabled = false;
			}
		}

		private void OnDestroy()
		{
			returnTimer.Stop();
			returnTimer.OnNotify -= ReturnToPool;
		}

		private void ReturnToPool()
		{
			// Only active objects are handed back to the pool.
			if (gameObject.activeSelf) AssetsManager.ReturnObjectToPool(gameObject);
		}
	}
}
