// Stand-in for Unity's Addressables package (UnityEngine.ResourceManagement.AsyncOperations and
// .ResourceLocations): operation handles that complete on the engine's player loop (or at once where
// Unity's would), with reference counts, Task, Completed, Status, Result and OperationException.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine.ResourceManagement.ResourceLocations;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    /// <summary>One load, shared by the handles to it; it ends when its last reference is released.</summary>
    internal abstract class AsyncOp
    {
        private static readonly List<AsyncOp> deferred = new List<AsyncOp>();
        private static readonly List<AsyncOp> pending = new List<AsyncOp>();
        private static bool hooked;

        public int version = 1;
        public int refCount = 1;
        public AsyncOperationStatus status;
        public Exception exception;
        public bool done;
        public string debugName;
        public Action onDestroy;

        public abstract object ResultObject { get; }
        protected abstract void Execute();
        protected abstract void CompleteTask();
        protected abstract void InvokeTyped();

        /// <summary>Completes on the next tick of the player loop, as an asynchronous load does.</summary>
        public void Schedule()
        {
            // Every scheduled load finishes together at the next BeforeUpdate tick in this stub,
            // whereas a real Addressables load finishes whenever its provider does, which can be
            // many frames later.
            Hook();
            pending.Add(this);
        }

        private static void Hook()
        {
            if (hooked) return;
            hooked = true;
            EngineLoop.BeforeUpdate += Update;
        }

        /// <summary>The player loop's tick: runs the loads that were waiting, then the callbacks that were deferred.</summary>
        internal static void Update()
        {
            foreach (var op in pending.ToArray()) op.WaitForCompletion();
            var callbacks = deferred.ToArray();
            deferred.Clear();
            foreach (var op in callbacks) op.InvokeCompleted();
        }

        public void WaitForCompletion()
        {
            if (done) return;
            pending.Remove(this);
            try { Execute(); }
            catch (Exception e) { Fail(e); return; }
            Finish();
        }

        public void Fail(Exception e)
        {
            pending.Remove(this);
            exception = e;
            status = AsyncOperationStatus.Failed;
            Debug.LogException(e);
            Finish();
        }

        private void Finish()
        {
            done = true;
            if (status == AsyncOperationStatus.None) status = AsyncOperationStatus.Succeeded;
            CompleteTask();
            InvokeCompleted();
        }

        private void InvokeCompleted()
        {
            try { InvokeTyped(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>A callback added after completion runs on the next tick, as Unity defers it.</summary>
        public void Defer()
        {
            Hook();
            if (!deferred.Contains(this)) deferred.Add(this);
        }

        public void Release()
        {
            if (--refCount > 0) return;
            pending.Remove(this);
            version++;
            onDestroy?.Invoke();
        }
    }

    internal sealed class AsyncOp<T> : AsyncOp
    {
        private readonly Func<T> load;
        private readonly TaskCompletionSource<T> tcs = new TaskCompletionSource<T>();
        public readonly List<Action<AsyncOperationHandle<T>>> completed = new List<Action<AsyncOperationHandle<T>>>();
        public T result;

        public AsyncOp(Func<T> load, string debugName) { this.load = load; this.debugName = debugName; }

        /// <summary>An operation that is done when made, as Unity's completed (or failed) operations.</summary>
        public static AsyncOperationHandle<T> Completed(T result, Exception exception, string debugName)
        {
            var op = new AsyncOp<T>(null, debugName) { result = result };
            if (exception != null) op.Fail(exception);
            else op.WaitForCompletion();
            return new AsyncOperationHandle<T>(op);
        }

        public Task<T> Task => tcs.Task;
        public override object ResultObject => result;
        protected override void Execute() { if (load != null) result = load(); }
        protected override void CompleteTask()
        {
            if (status == AsyncOperationStatus.Succeeded) tcs.TrySetResult(result);
            else tcs.TrySetResult(default); // Unity's Task ends with the default result when the load fails
        }

        protected override void InvokeTyped()
        {
            var handle = new AsyncOperationHandle<T>(this);
            foreach (var a in completed.ToArray()) a(handle);
            completed.Clear();
        }
    }

    public struct AsyncOperationHandle<TObject> : IEquatable<AsyncOperationHandle<TObject>>
    {
        internal readonly AsyncOp<TObject> op;
        private readonly int version;

        internal AsyncOperationHandle(AsyncOp<TObject> op) { this.op = op; version = op?.version ?? 0; }

        private AsyncOp<TObject> Op => IsValid() ? op : throw new Exception("Attempting to use an invalid operation handle");

        public bool IsValid() => op != null && op.version == version;
        public bool IsDone => !IsValid() || op.done;
        public AsyncOperationStatus Status => Op.status;
        public TObject Result => Op.result;
        public Exception OperationException => Op.exception;
        public Task<TObject> Task => Op.Task;

        public event Action<AsyncOperationHandle<TObject>> Completed
        {
            add { var o = Op; o.completed.Add(value); if (o.done) o.Defer(); }
            remove { if (IsValid()) op.completed.Remove(value); }
        }

        /// <summary>Runs the load now, as Unity's synchronous wait does, and returns the result.</summary>
        public TObject WaitForCompletion()
        {
            if (!IsValid()) return default;
            op.WaitForCompletion();
            return IsValid() ? op.result : default;
        }

        public void Release() => Op.Release();

        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<TObject> handle) => new AsyncOperationHandle(handle.op, handle.version);

        public bool Equals(AsyncOperationHandle<TObject> other) => op == other.op && version == other.version;
        public override bool Equals(object obj) => obj is AsyncOperationHandle<TObject> h && Equals(h);
        public override int GetHashCode() => op == null ? 0 : op.GetHashCode() * 17 + version;
    }

    public struct AsyncOperationHandle : IEquatable<AsyncOperationHandle>
    {
        internal readonly AsyncOp op;
        private readonly int version;

        internal AsyncOperationHandle(AsyncOp op, int version) { this.op = op; this.version = version; }

        private AsyncOp Op => IsValid() ? op : throw new Exception("Attempting to use an invalid operation handle");

        public bool IsValid() => op != null && op.version == version;
        public bool IsDone => !IsValid() || op.done;
        public object Result => Op.ResultObject;

        public void Release() => Op.Release();

        public bool Equals(AsyncOperationHandle other) => op == other.op && version == other.version;
        public override bool Equals(object obj) => obj is AsyncOperationHandle h && Equals(h);
        public override int GetHashCode() => op == null ? 0 : op.GetHashCode() * 17 + version;
    }
}

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    /// <summary>
    /// Only four members are declared in this stub; the Addressables interface also has ProviderId,
    /// Dependencies and HasDependencies, among others.
    /// </summary>
    public interface IResourceLocation
    {
        string InternalId { get; }
        object Data { get; }
        string PrimaryKey { get; }
        Type ResourceType { get; }
    }

    public class ResourceLocationBase : IResourceLocation
    {
        public ResourceLocationBase(string name, string id, string providerId, Type t)
        {
            // providerId is dropped in this stub, unlike Addressables, whose ResourceLocationBase
            // keeps it as ProviderId.
            PrimaryKey = name; InternalId = id; ResourceType = t;
        }

        public string InternalId { get; }
        public object Data { get; set; }
        public string PrimaryKey { get; set; }
        public Type ResourceType { get; }
        public override string ToString() => InternalId;
    }
}
