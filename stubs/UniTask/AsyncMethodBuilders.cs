// Stand-in for UniTask (Cysharp.Threading.Tasks.CompilerServices): the method builders that let
// `async UniTask`, `async UniTask<T>` and `async UniTaskVoid` methods compile and run. The state machine
// is boxed once, at its first await that doesn't complete at once; it runs on until its next await.
using System;
using System.Runtime.CompilerServices;

namespace Cysharp.Threading.Tasks.CompilerServices
{
    internal sealed class StateMachineBox<TStateMachine> where TStateMachine : IAsyncStateMachine
    {
        public TStateMachine StateMachine;
        public readonly Action MoveNext;
        public StateMachineBox() { MoveNext = () => StateMachine.MoveNext(); }
    }

    public struct AsyncUniTaskMethodBuilder
    {
        private UniTaskPromise promise;
        private Action moveNext;

        public static AsyncUniTaskMethodBuilder Create() => default;

        /// <summary>
        /// Each async method here gets a fresh promise that is never recycled, so its task can be
        /// awaited again; UniTask's own builder takes its runner from a pool and returns it once
        /// the result is read, so awaiting the same task twice there throws.
        /// </summary>
        public UniTask Task => new UniTask(promise);

        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();
        public void SetStateMachine(IAsyncStateMachine stateMachine) { }
        public void SetResult() => promise?.TrySetResult();

        public void SetException(Exception exception) => (promise ??= new UniTaskPromise()).TrySetException(exception);

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            if (moveNext == null) { promise ??= new UniTaskPromise(); moveNext = Box(ref stateMachine, ref moveNext); }
            awaiter.OnCompleted(moveNext);
        }

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            if (moveNext == null) { promise ??= new UniTaskPromise(); moveNext = Box(ref stateMachine, ref moveNext); }
            awaiter.UnsafeOnCompleted(moveNext);
        }

        /// <summary>Boxes the state machine after its builder has its promise and runner, so the box's copy shares them.</summary>
        internal static Action Box<TStateMachine>(ref TStateMachine stateMachine, ref Action slot) where TStateMachine : IAsyncStateMachine
        {
            var box = new StateMachineBox<TStateMachine>();
            slot = box.MoveNext;
            box.StateMachine = stateMachine;
            return box.MoveNext;
        }
    }

    public struct AsyncUniTaskMethodBuilder<T>
    {
        private UniTaskPromise<T> promise;
        private Action moveNext;
        private T result;

        public static AsyncUniTaskMethodBuilder<T> Create() => default;

        public UniTask<T> Task => promise == null ? new UniTask<T>(result) : new UniTask<T>(promise);

        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();
        public void SetStateMachine(IAsyncStateMachine stateMachine) { }

        public void SetResult(T value)
        {
            if (promise == null) result = value;
            else promise.TrySetResult(value);
        }

        public void SetException(Exception exception) => (promise ??= new UniTaskPromise<T>()).TrySetException(exception);

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            if (moveNext == null) { promise ??= new UniTaskPromise<T>(); AsyncUniTaskMethodBuilder.Box(ref stateMachine, ref moveNext); }
            awaiter.OnCompleted(moveNext);
        }

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            if (moveNext == null) { promise ??= new UniTaskPromise<T>(); AsyncUniTaskMethodBuilder.Box(ref stateMachine, ref moveNext); }
            awaiter.UnsafeOnCompleted(moveNext);
        }
    }

    public struct AsyncUniTaskVoidMethodBuilder
    {
        private Action moveNext;

        public static AsyncUniTaskVoidMethodBuilder Create() => default;

        public UniTaskVoid Task => default;

        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();
        public void SetStateMachine(IAsyncStateMachine stateMachine) { }
        public void SetResult() { }
        public void SetException(Exception exception) => UniTaskScheduler.PublishUnobserved(exception);

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            if (moveNext == null) AsyncUniTaskMethodBuilder.Box(ref stateMachine, ref moveNext);
            awaiter.OnCompleted(moveNext);
        }

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            if (moveNext == null) AsyncUniTaskMethodBuilder.Box(ref stateMachine, ref moveNext);
            awaiter.UnsafeOnCompleted(moveNext);
        }
    }
}
