// Stand-in for UniTask (Cysharp.Threading.Tasks): the static factory of UniTask — finished tasks, waits on
// the player loop (frames, game time, unscaled time, real time, conditions) and WhenAll.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    public readonly partial struct UniTask
    {
        public static readonly UniTask CompletedTask = default;

        public static UniTask<T> FromResult<T>(T value) => new UniTask<T>(value);

        public static UniTask FromException(Exception exception)
        {
            var promise = new UniTaskPromise();
            promise.TrySetException(exception);
            return new UniTask(promise);
        }

        public static UniTask<T> FromException<T>(Exception exception)
        {
            var promise = new UniTaskPromise<T>();
            promise.TrySetException(exception);
            return new UniTask<T>(promise);
        }

        public static UniTask FromCanceled(CancellationToken token = default)
        {
            var promise = new UniTaskPromise();
            promise.TrySetCanceled(token);
            return new UniTask(promise);
        }

        public static UniTask<T> FromCanceled<T>(CancellationToken token = default)
        {
            var promise = new UniTaskPromise<T>();
            promise.TrySetCanceled(token);
            return new UniTask<T>(promise);
        }

        /// <summary>Resumes at the next pass of the timing (later this frame if it hasn't run yet).</summary>
        public static UniTask Yield(PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default, bool cancelImmediately = false) =>
            PlayerLoopRunner.Poll(timing, cancellationToken, cancelImmediately, () => true);

        public static UniTask Yield(CancellationToken cancellationToken, bool cancelImmediately = false) =>
            Yield(PlayerLoopTiming.Update, cancellationToken, cancelImmediately);

        /// <summary>Resumes at the timing in a later frame than this one.</summary>
        public static UniTask NextFrame(PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default, bool cancelImmediately = false)
        {
            int frame = Time.frameCount;
            return PlayerLoopRunner.Poll(timing, cancellationToken, cancelImmediately, () => Time.frameCount != frame);
        }

        public static UniTask NextFrame(CancellationToken cancellationToken, bool cancelImmediately = false) =>
            NextFrame(PlayerLoopTiming.Update, cancellationToken, cancelImmediately);

        public static UniTask Delay(int millisecondsDelay, bool ignoreTimeScale = false, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default, bool cancelImmediately = false) =>
            Delay(TimeSpan.FromMilliseconds(millisecondsDelay), ignoreTimeScale ? DelayType.UnscaledDeltaTime : DelayType.DeltaTime, delayTiming, cancellationToken, cancelImmediately);

        public static UniTask Delay(TimeSpan delayTimeSpan, bool ignoreTimeScale = false, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default, bool cancelImmediately = false) =>
            Delay(delayTimeSpan, ignoreTimeScale ? DelayType.UnscaledDeltaTime : DelayType.DeltaTime, delayTiming, cancellationToken, cancelImmediately);

        public static UniTask Delay(int millisecondsDelay, DelayType delayType, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default, bool cancelImmediately = false) =>
            Delay(TimeSpan.FromMilliseconds(millisecondsDelay), delayType, delayTiming, cancellationToken, cancelImmediately);

        public static UniTask Delay(TimeSpan delayTimeSpan, DelayType delayType, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default, bool cancelImmediately = false)
        {
            if (delayTimeSpan < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(delayTimeSpan));
            // With DeltaTime or UnscaledDeltaTime, the first check adds that frame's time even
            // when it runs in the frame the delay began; UniTask's own delay skips its starting
            // frame, so a delay here can end one frame sooner.
            return PlayerLoopRunner.Poll(delayTiming, cancellationToken, cancelImmediately, PlayerLoopRunner.Elapsed(delayTimeSpan, delayType));
        }

        /// <summary>Completes once the predicate is true: at once if it already is, else at the first pass that sees it.</summary>
        public static UniTask WaitUntil(Func<bool> predicate, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default, bool cancelImmediately = false)
        {
            if (cancellationToken.IsCancellationRequested) return FromCanceled(cancellationToken);
            if (predicate()) return CompletedTask;
            return PlayerLoopRunner.Poll(timing, cancellationToken, cancelImmediately, predicate);
        }

        public static UniTask WaitWhile(Func<bool> predicate, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default, bool cancelImmediately = false) =>
            WaitUntil(() => !predicate(), timing, cancellationToken, cancelImmediately);

        public static UniTask WhenAll(params UniTask[] tasks) => WhenAll((IEnumerable<UniTask>)tasks);

        /// <summary>Completes when every task has; faults with the first failure, else cancels if one was canceled.</summary>
        public static UniTask WhenAll(IEnumerable<UniTask> tasks)
        {
            var list = tasks.ToArray();
            var promise = new UniTaskPromise();
            int remaining = list.Length;
            Exception failure = null;
            bool canceled = false;
            if (remaining == 0) return CompletedTask;
            foreach (var task in list)
            {
                var awaiter = task.GetAwaiter();
                awaiter.UnsafeOnCompleted(() =>
                {
                    try { awaiter.GetResult(); }
                    catch (OperationCanceledException) { canceled = true; }
                    catch (Exception e) { Interlocked.CompareExchange(ref failure, e, null); }
                    // This stub waits for every task before it chooses the outcome; UniTask's own
                    // WhenAll faults or cancels as soon as any one task does, without waiting for
                    // the rest.
                    if (Interlocked.Decrement(ref remaining) != 0) return;
                    if (failure != null) promise.TrySetException(failure);
                    else if (canceled) promise.TrySetCanceled();
                    else promise.TrySetResult();
                });
            }
            return new UniTask(promise);
        }

        public static UniTask<T[]> WhenAll<T>(params UniTask<T>[] tasks) => WhenAll((IEnumerable<UniTask<T>>)tasks);

        public static async UniTask<T[]> WhenAll<T>(IEnumerable<UniTask<T>> tasks)
        {
            var list = tasks.ToArray();
            var results = new T[list.Length];
            await WhenAll(list.Select((task, i) => Store(task, results, i)));
            return results;
        }

        private static async UniTask Store<T>(UniTask<T> task, T[] results, int index) => results[index] = await task;
    }
}
