// Stand-in for UniTask (Cysharp.Threading.Tasks): completion sources, whose Task completes when the
// caller sets a result, an exception or a cancellation (the first of these wins).
using System;
using System.Threading;

namespace Cysharp.Threading.Tasks
{
    public class UniTaskCompletionSource
    {
        private readonly UniTaskPromise promise = new UniTaskPromise();

        public UniTask Task => new UniTask(promise);
        public bool TrySetResult() => promise.TrySetResult();
        public bool TrySetException(Exception exception) => promise.TrySetException(exception);
        public bool TrySetCanceled(CancellationToken cancellationToken = default) => promise.TrySetCanceled(cancellationToken);
    }

    public class UniTaskCompletionSource<T>
    {
        private readonly UniTaskPromise<T> promise = new UniTaskPromise<T>();

        public UniTask<T> Task => new UniTask<T>(promise);
        public bool TrySetResult(T result) => promise.TrySetResult(result);
        public bool TrySetException(Exception exception) => promise.TrySetException(exception);
        public bool TrySetCanceled(CancellationToken cancellationToken = default) => promise.TrySetCanceled(cancellationToken);
    }
}
