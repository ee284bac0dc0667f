/*
 * Raises OnTarget when a transform's movement since watching began crosses a distance threshold.
 * Start runs a coroutine on GameManager.Instance that samples the position every fixed update. It
 * measures either straight-line distance from the start point or total path length, and fires when
 * the value is within or beyond the threshold. Stop ends the coroutine, and a notifier runs only
 * one check at a time.
 */
using System;
using System.Collections;
using DALROVO.CoreSystem;
using UnityEngine;

namespace DALROVO.Utilities.Notifiers
{
    public class DistanceNotifier
    {
        private Coroutine distanceCheckCoroutine;
        private bool canTriggerEvent = true;
        private readonly WaitForFixedUpdate waitForFixedUpdate = new WaitForFixedUpdate();

        public event Action OnTarget;

        /// <summary>
        /// Starting again stops the previous coroutine and resets canTriggerEvent, which Stop may
        /// have cleared. The first check runs right away, before the first fixed-update wait.
        /// </summary>
        public void Start(Transform newTransform, float newDistance, bool isInside, bool loop = false,
            DistanceMode distanceMode = DistanceMode.Relative)
        {
            canTriggerEvent = true;
            if (distanceCheckCoroutine != null)
                GameManager.Instance.StopCoroutine(distanceCheckCoroutine);
            distanceCheckCoroutine =
                GameManager.Instance.StartCoroutine(
                    DistanceCheckCoroutine(newTransform, newDistance, isInside, loop, distanceMode));
        }

        private IEnumerator DistanceCheckCoroutine(Transform targetTransform, float distance, bool inside, bool loop,
            DistanceMode mode)
        {
            var startPosition = targetTransform.position;
            var lastPosition = startPosition;
            float accumulatedDistance = 0;

            while (canTriggerEvent)
            {
                var currentPosition = targetTransform.position;

                // Absolute adds up each step's movement, so going 1 unit out and back counts as 2.
                // Relative measures only straight-line distance from startPosition, which is 0 at
                // the first check, so an inside check in this mode fires immediately.
                if (mode == DistanceMode.Absolute)
                    accumulatedDistance += Vector3.Distance(lastPosition, currentPosition);
                else if (mode == DistanceMode.Relative)
                    accumulatedDistance = Vector3.Distance(startPosition, currentPosition);

                lastPosition = currentPosition;

                if (inside ? accumulatedDistance <= distance : accumulatedDistance >= distance)
                {
                    OnTarget?.Invoke();
                    if (!loop)
                        break;
                    // In loop mode the measure restarts after each firing: the path total is
                    // cleared, or the start point moves to the current position.
                    if (mode == DistanceMode.Absolute)
                        accumulatedDistance = 0;
                    else if (mode == DistanceMode.Relative)
                        startPosition = currentPosition;
                }

                yield return waitForFixedUpdate;
            }
        }

        public void Stop()
        {
            // Clearing the flag also ends a coroutine that cannot be stopped directly, because it
            // leaves its loop at the next check.
            canTriggerEvent = false;
            if (distanceCheckCoroutine != null && GameManager.Instance)
                GameManager.Instance.StopCoroutine(distanceCheckCoroutine); // 仅当实例存在时停止协程
        }
    }
}
