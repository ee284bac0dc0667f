// Stand-in for UniTask (Cysharp.Threading.Tasks): lazily started shared tasks. The factory runs once, on
// the first await (or the first read of Task); every awaiter shares its outcome.
using System;

namespace Cysharp.Threading.Tasks
{
    public class AsyncLazy
    {
        private readonly AsyncLazy<bool> inner;

        public AsyncLazy(Func<UniTask> taskFactory)
        {
            if (taskFactory == null) throw new ArgumentNullException(nameof(taskFactory));
            inner = new AsyncLazy<bool>(async () => { await taskFactory(); return true; });
        }

        public UniTask Task => inner.Task;
        public UniTask.Awaiter GetAwaiter() => Task.GetAwaiter();
    }

    public class AsyncLazy<T>
    {
        private readonly object gate = new object();
        private Func<UniTask<T>> factory;
        private UniTaskPromise<T> promise;

        public AsyncLazy(Func<UniTask<T>> taskFactory) { factory = taskFactory ?? throw new ArgumentNullException(nameof(taskFactory)); }

        public UniTask<T> Task
        {
            get
            {
                Func<UniTask<T>> start;
                lock (gate)
                {
                    start = factory;
                    factory = null;
                    if (start != null) promise = new UniTaskPromise<T>();
                }
                if (start != null)
                {
                    UniTask<T> task;
                    try { task = start(); }
                    catch (Exception e) { task = UniTask.FromException<T>(e); }
                    UniTaskExtensions.Forward(task, promise);
                }
                return new UniTask<T>(promise);
            }
        }

        public UniTask<T>.Awaiter GetAwaiter() => Task.GetAwaiter();
    }
}
