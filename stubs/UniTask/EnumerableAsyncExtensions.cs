// Stand-in for UniTask (Cysharp.Threading.Tasks): Select of a sequence through an async method group,
// giving the tasks to pass to WhenAll.
using System;
using System.Collections.Generic;

namespace Cysharp.Threading.Tasks
{
    public static class EnumerableAsyncExtensions
    {
        public static IEnumerable<UniTask> Select<T>(this IEnumerable<T> source, Func<T, UniTask> selector) =>
            System.Linq.Enumerable.Select(source, selector);
    }
}
