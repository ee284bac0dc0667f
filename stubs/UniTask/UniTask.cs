// Stand-in for UniTask (Cysharp.Threading.Tasks): the UniTask, UniTask<T> and UniTaskVoid values, their
// awaiters, and the promise behind them. A promise completes once (result, exception or cancellation) and
// runs its continuations on the completing thread, as UniTask's do.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using Cysharp.Threading.Tasks.CompilerServices;

namespace Cysharp.Threading.Tasks
{
    public enum UniTaskStatus { Pending = 0, Succeeded = 1, Faulted = 2, Canceled = 3 }

    internal class UniTaskPromise
    {
        private readonly object gate = new object();
        private List<Action> continuations;
        private volatile UniTaskStatus status;
        /// <summary>
        /// An error that nobody reads is dropped in this stub; UniTask's own completion source
        /// reports an unobserved fault to UniTaskScheduler when the holder of its error is
        /// collected.
        /// </summary>
        private ExceptionDispatchInfo error;

        public UniTaskStatus Status => status;
        public bool IsDone => status != UniTaskStatus.Pending;

        public bool TrySetResult() => Complete(UniTaskStatus.Succeeded, null, null);

        public bool TrySetException(Exception exception)
        {
            if (exception is OperationCanceledException)
                return Complete(UniTaskStatus.Canceled, ExceptionDispatchInfo.Capture(exception), null);
            return Complete(UniTaskStatus.Faulted, ExceptionDispatchInfo.Capture(exception), null);
        }

        public bool TrySetCanceled(CancellationToken token = default) =>
            Complete(UniTaskStatus.Canceled, ExceptionDispatchInfo.Capture(new OperationCanceledException(token)), null);

        /// <summary>Sets the outcome once; store runs under the lock before continuations are released.</summary>
        protected bool Complete(UniTaskStatus outcome, ExceptionDispatchInfo exception, Action store)
        {
            List<Action> toRun;
            lock (gate)
            {
                if (status != UniTaskStatus.Pending) return false;
                store?.Invoke();
                error = exception;
                status = outcome;
                toRun = continuations;
                continuations = null;
            }
            if (toRun != null)
                foreach (var continuation in toRun) UniTaskScheduler.Run(continuation);
            return true;
        }

        public void OnCompleted(Action continuation)
        {
            lock (gate)
            {
                if (status == UniTaskStatus.Pending)
                {
                    (continuations ??= new List<Action>()).Add(continuation);
                    return;
                }
            }
            UniTaskScheduler.Run(continuation);
        }

        public void ThrowIfNotSucceeded()
        {
            if (status == UniTaskStatus.Succeeded) return;
            if (status == UniTaskStatus.Pending) throw new InvalidOperationException("The UniTask has not completed yet.");
            error.Throw();
        }

        internal Exception Error => error?.SourceException;
    }

    internal sealed class UniTaskPromise<T> : UniTaskPromise
    {
        private T result;

        public bool TrySetResult(T value) => Complete(UniTaskStatus.Succeeded, null, () => result = value);

        public T GetResult()
        {
            ThrowIfNotSucceeded();
            return result;
        }
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder))]
    public readonly partial struct UniTask
    {
        internal readonly UniTaskPromise source;

        internal UniTask(UniTaskPromise source) { this.source = source; }

        public UniTaskStatus Status => source?.Status ?? UniTaskStatus.Succeeded;

        /// <summary>A task that may be awaited more than once: every UniTask of this stand-in already may.</summary>
        public UniTask Preserve() => this;

        /// <summary>Runs on without being awaited; a failure other than a cancellation is logged.</summary>
        public void Forget()
        {
            var awaiter = GetAwaiter();
            if (awaiter.IsCompleted) Observe(awaiter);
            else awaiter.UnsafeOnCompleted(() => Observe(awaiter));
        }

        private static void Observe(Awaiter awaiter)
        {
            try { awaiter.GetResult(); }
            catch (Exception e) { UniTaskScheduler.PublishUnobserved(e); }
        }

        public Awaiter GetAwaiter() => new Awaiter(this);

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            private readonly UniTask task;
            public Awaiter(in UniTask task) { this.task = task; }
            public bool IsCompleted => task.source == null || task.source.IsDone;
            public void GetResult() => task.source?.ThrowIfNotSucceeded();
            public void OnCompleted(Action continuation) => UnsafeOnCompleted(continuation);

            public void UnsafeOnCompleted(Action continuation)
            {
                if (task.source == null) continuation();
                else task.source.OnCompleted(continuation);
            }
        }
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder<>))]
    public readonly struct UniTask<T>
    {
        internal readonly UniTaskPromise<T> source;
        private readonly T result;

        public UniTask(T result) { this.result = result; source = null; }
        internal UniTask(UniTaskPromise<T> source) { this.source = source; result = default; }

        public UniTaskStatus Status => source?.Status ?? UniTaskStatus.Succeeded;

        public static implicit operator UniTask(UniTask<T> task) => task.AsUniTask();

        public UniTask AsUniTask() => new UniTask(source);

        public void Forget() => AsUniTask().Forget();

        public Awaiter GetAwaiter() => new Awaiter(this);

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            private readonly UniTask<T> task;
            public Awaiter(in UniTask<T> task) { this.task = task; }
            public bool IsCompleted => task.source == null || task.source.IsDone;
            public T GetResult() => task.source == null ? task.result : task.source.GetResult();
            public void OnCompleted(Action continuation) => UnsafeOnCompleted(continuation);

            public void UnsafeOnCompleted(Action continuation)
            {
                if (task.source == null) continuation();
                else task.source.OnCompleted(continuation);
            }
        }
    }

    /// <summary>The result of an <c>async UniTaskVoid</c> method: fire and forget.</summary>
    [AsyncMethodBuilder(typeof(AsyncUniTaskVoidMethodBuilder))]
    public readonly struct UniTaskVoid
    {
        public void Forget() { }
    }

    /// <summary>Where the exceptions of forgotten tasks go: logged, cancellations ignored.</summary>
    public static class UniTaskScheduler
    {
        public static event Action<Exception> UnobservedTaskException;

        internal static void PublishUnobserved(Exception exception)
        {
            // Here cancellations are always dropped and the handler runs on the calling thread;
            // UniTask's scheduler can pass cancellations on through
            // PropagateOperationCanceledException and by default dispatches the handler to the
            // main thread.
            if (exception is OperationCanceledException) return;
            var handler = UnobservedTaskException;
            if (handler != null) handler(exception);
            else UnityEngine.Debug.LogException(exception);
        }

        internal static void Run(Action continuation)
        {
            try { continuation(); }
            catch (Exception e) { PublishUnobserved(e); }
        }
    }
}
