/*
 * Starts a UniTask from synchronous code without waiting for it. Any exception the task throws is
 * caught and logged as a Unity error, prefixed with the caller's context string.
 */
using System;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace DALROVO.POBUtilities
{
    public static class POBUniTaskRunner
    {
        public static void Run(Func<UniTask> taskFactory, string context)
        {
            RunCoreAsync(taskFactory, context);
        }

        private static async void RunCoreAsync(Func<UniTask> taskFactory, string context)
        {
            try
            {
                // A null factory is skipped silently and logs nothing. An exception thrown while
                // the factory itself runs is caught and logged the same way as one thrown later by
                // the task.
                if (taskFactory != null)
                {
                    await taskFactory();
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[{context}] async task failed: {ex.Message}\n{ex.StackTrace}");
            }
        }
    }
}
