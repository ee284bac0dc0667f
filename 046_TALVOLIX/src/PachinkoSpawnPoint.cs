/*
 * Positions the ball spawn point above the highest peg and sweeps it back and forth along X
 * forever. Init computes the height and horizontal range, stops any earlier motion, and starts a
 * yoyo tween passed to GameplayClockBinding with the environment clock. OnDisable stops the tween.
 */
using DG.Tweening;
using DALROVO.CoreSystem;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace TALVOLIX
{
    [MovedFrom(true, null, "POB.Runtime")]
    public class PachinkoSpawnPoint : MonoBehaviour
    {
        private Tween _moveTween;
        private IGameplayClock _environmentClock;

        /// <summary>
        /// The environment clock is fetched on first use and cached.
        /// </summary>
        private IGameplayClock EnvironmentClock => _environmentClock ?? (_environmentClock = GameplayClock.For(TimeDomain.Environment));

        public void Init(PachinkoBoardParams _currentParams, PachinkoBoardLayout _layout)
        {
            var spawnY = ResolveSpawnY(_currentParams, _layout);
            // With no layout the range is 60% of the half width; for example, boardWidth 10 gives
            // -3 to 3.
            var fallbackHalfWidth = _currentParams.boardWidth * 0.5f * 0.6f;
            var minX = _layout != null ? _layout.spawnMinX : -fallbackHalfWidth;
            var maxX = _layout != null ? _layout.spawnMaxX : fallbackHalfWidth;
            // The swap keeps the tween starting at the smaller X and moving toward the larger.
            if (maxX < minX)
            {
                (minX, maxX) = (maxX, minX);
            }

            // Existing tweens are killed first, so a repeated Init does not leave two tweens
            // driving the position.
            transform.DOKill();
            _moveTween?.Kill();
            _moveTween = null;
            transform.localPosition = new Vector3(minX, spawnY, 0f);
            // Loops of -1 with Yoyo repeat the sweep indefinitely in both directions.
            _moveTween = GameplayClockBinding.BindTween(transform.DOLocalMoveX(maxX, _currentParams.spawnPointMoveDuration).SetEase(Ease.InOutSine).SetLoops(-1, LoopType.Yoyo), EnvironmentClock);
        }
        private void OnDisable()
        {
            _moveTween?.Kill();
            _moveTween = null;
            transform.DOKill();
        }

        private static float ResolveSpawnY(PachinkoBoardParams currentParams, PachinkoBoardLayout layout)
        {
            // Without pegs, the spawn sits 0.5 below the top edge of the board.
            var topBoundaryY = (currentParams.boardHeight * 0.5f) - 0.5f;
            if (layout?.pegs == null || layout.pegs.Count == 0)
            {
                return topBoundaryY;
            }

            var highestPegY = float.MinValue;
            foreach (var peg in layout.pegs)
            {
                highestPegY = Mathf.Max(highestPegY, peg.position.y);
            }

            // For example, pegSpacingY 1 and ballRadius 0.2 give an offset of 0.5; a highest peg
            // at 3 puts the spawn at 3.5, capped at the top boundary.
            var spawnOffset = Mathf.Max(currentParams.pegSpacingY * 0.5f, currentParams.ballRadius * 2.5f);
            return Mathf.Min(highestPegY + spawnOffset, topBoundaryY);
        }
    }
}
