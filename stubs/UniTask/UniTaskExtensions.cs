// Stand-in for UniTask (Cysharp.Threading.Tasks): extensions on UniTask and Task — external cancellation,
// timeouts, conversion of Tasks, and CancelAfterSlim timed on the player loop.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Cysharp.Threading.Tasks
{
    public static class UniTaskExtensions
    {
        /// <summary>Copies the task's outcome into the promise when it completes.</summary>
        internal static void Forward<T>(UniTask<T> task, UniTaskPromise<T> promise)
        {
            var awaiter = task.GetAwaiter();
            if (awaiter.IsCompleted) Copy(awaiter, promise);
            else awaiter.UnsafeOnCompleted(() => Copy(awaiter, promise));
        }

        private static void Copy<T>(UniTask<T>.Awaiter awaiter, UniTaskPromise<T> promise)
        {
            T result;
            try { result = awaiter.GetResult(); }
            catch (Exception e) { promise.TrySetException(e); return; }
            promise.TrySetResult(result);
        }

        private static async UniTask<bool> WithUnit(UniTask task) { await task; return true; }

        /// <summary>Completes as the task does, or canceled as soon as the token is.</summary>
        public static UniTask<T> AttachExternalCancellation<T>(this UniTask<T> task, CancellationToken cancellationToken)
        {
            if (!cancellationToken.CanBeCanceled || task.GetAwaiter().IsCompleted) return task;
            if (cancellationToken.IsCancellationRequested) return UniTask.FromCanceled<T>(cancellationToken);
            var promise = new UniTaskPromise<T>();
            var registration = cancellationToken.Register(() => promise.TrySetCanceled(cancellationToken));
            Forward(task, promise);
            promise.OnCompleted(() => registration.Dispose());
            return new UniTask<T>(promise);
        }

        public static UniTask AttachExternalCancellation(this UniTask task, CancellationToken cancellationToken) =>
            !cancellationToken.CanBeCanceled || task.GetAwaiter().IsCompleted ? task
                : WithUnit(task).AttachExternalCancellation(cancellationToken).AsUniTask();

        /// <summary>Completes as the task does, or throws TimeoutException once the time has passed (checked on the loop).</summary>
        public static UniTask<T> Timeout<T>(this UniTask<T> task, TimeSpan timeout, DelayType delayType = DelayType.DeltaTime)
        {
            if (task.GetAwaiter().IsCompleted) return task;
            var promise = new UniTaskPromise<T>();
            var elapsed = PlayerLoopRunner.Elapsed(timeout, delayType);
            PlayerLoopRunner.Add(PlayerLoopTiming.Update, () =>
            {
                if (promise.IsDone) return false;
                if (!elapsed()) return true;
                promise.TrySetException(new TimeoutException("Exceed Timeout:" + timeout));
                return false;
            });
            Forward(task, promise);
            return new UniTask<T>(promise);
        }

        public static UniTask Timeout(this UniTask task, TimeSpan timeout, DelayType delayType = DelayType.DeltaTime) =>
            task.GetAwaiter().IsCompleted ? task : WithUnit(task).Timeout(timeout, delayType).AsUniTask();

        /// <summary>True if the time passed before the task completed (the task's own failure is thrown).</summary>
        public static async UniTask<bool> TimeoutWithoutException(this UniTask task, TimeSpan timeout, DelayType delayType = DelayType.DeltaTime)
        {
            var timed = WithUnit(task).Timeout(timeout, delayType);
            try { await timed; return false; }
            catch (TimeoutException) when (timed.Status == UniTaskStatus.Faulted && !task.GetAwaiter().IsCompleted) { return true; }
        }

        /// <summary>The Task as a UniTask; its continuation resumes on the player loop's thread.</summary>
        public static UniTask<T> AsUniTask<T>(this Task<T> task) => AsUniTask(task, () => task.Result);

        public static UniTask AsUniTask(this Task task) => AsUniTask(task, () => true).AsUniTask();

        private static UniTask<T> AsUniTask<T>(Task task, Func<T> result)
        {
            var promise = new UniTaskPromise<T>();
            void Complete()
            {
                if (task.IsCanceled) promise.TrySetCanceled();
                else if (task.IsFaulted) promise.TrySetException(task.Exception.InnerExceptions.Count == 1 ? task.Exception.InnerException : task.Exception);
                else promise.TrySetResult(result());
            }
            if (task.IsCompleted) Complete();
            // Run where the task completes: a task completed on the loop's thread completes the UniTask there at once
            // (an await's continuation would go to the thread pool under a synchronization context, frames later).
            else task.ContinueWith(_ => PlayerLoopRunner.Post(Complete), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            return new UniTask<T>(promise);
        }

        private sealed class Timer : IDisposable
        {
            public volatile bool Stopped;
            public void Dispose() => Stopped = true;
        }

        /// <summary>Cancels the source once the time has passed, checked on the player loop; disposing stops the timer.</summary>
        public static IDisposable CancelAfterSlim(this CancellationTokenSource cts, TimeSpan delayTimeSpan, DelayType delayType = DelayType.DeltaTime)
        {
            var timer = new Timer();
            var elapsed = PlayerLoopRunner.Elapsed(delayTimeSpan, delayType);
            PlayerLoopRunner.Add(PlayerLoopTiming.Update, () =>
            {
                if (timer.Stopped || cts.IsCancellationRequested) return false;
                if (!elapsed()) return true;
                try { cts.Cancel(); } catch (ObjectDisposedException) { }
                return false;
            });
            return timer;
        }
    }
}
