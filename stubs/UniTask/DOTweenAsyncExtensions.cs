// Stand-in for UniTask's DOTween support (Cysharp.Threading.Tasks): awaiting a tween. The task completes
// when the tween completes or is killed; canceling the token kills the tween and cancels the task.
using System.Threading;
using DG.Tweening;

namespace Cysharp.Threading.Tasks
{
    public static class DOTweenAsyncExtensions
    {
        public static UniTask WithCancellation(this Tween tween, CancellationToken cancellationToken) =>
            ToUniTask(tween, cancellationToken);

        public static UniTask ToUniTask(this Tween tween, CancellationToken cancellationToken = default)
        {
            if (cancellationToken.IsCancellationRequested) { tween.Kill(); return UniTask.FromCanceled(cancellationToken); }
            if (!tween.IsActive() || tween.IsComplete()) return UniTask.CompletedTask;
            var promise = new UniTaskPromise();
            var registration = cancellationToken.CanBeCanceled
                ? cancellationToken.Register(() => PlayerLoopRunner.Post(() =>
                {
                    if (promise.TrySetCanceled(cancellationToken)) tween.Kill();
                }))
                : default;
            tween.AddCompletion(() =>
            {
                registration.Dispose();
                promise.TrySetResult();
            });
            return new UniTask(promise);
        }
    }
}
