// Stand-in for UniTask's Addressables support (Cysharp.Threading.Tasks): awaiting a load handle. The task
// gives the handle's result once it is done, or throws its exception if it failed.
using System;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Cysharp.Threading.Tasks
{
    public static class AddressablesAsyncExtensions
    {
        public static UniTask<T> ToUniTask<T>(this AsyncOperationHandle<T> handle)
        {
            if (!handle.IsValid()) return UniTask.FromException<T>(new InvalidOperationException("Attempting to use an invalid operation handle"));
            var promise = new UniTaskPromise<T>();
            void Finish(AsyncOperationHandle<T> done)
            {
                if (done.Status == AsyncOperationStatus.Failed)
                    promise.TrySetException(done.OperationException ?? new Exception("The load operation failed."));
                else promise.TrySetResult(done.Result);
            }
            if (handle.IsDone) Finish(handle);
            else handle.Completed += done => PlayerLoopRunner.Post(() => Finish(done));
            return new UniTask<T>(promise);
        }

        public static UniTask<T> AsUniTask<T>(this AsyncOperationHandle<T> handle) => handle.ToUniTask();
    }
}
