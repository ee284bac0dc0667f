/*
 * Fires the ability once when it is installed on a core, optionally one frame later. If the core's
 * GameObject is inactive during a restore install, a hidden runner object polls each frame until
 * the core is active and then triggers. An inactive core on any other install only logs a warning.
 * The removed flag, set by OnRemove, stops every pending path from triggering after removal.
 */
using System.Collections;
using UnityEngine;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    public class OnAddTrigger : TriggerComponent<OnAddTriggerData>, IRestoreOnAddTrigger
    {
        /// <summary>
        /// Coroutine host that lives apart from any core, because an inactive GameObject cannot run
        /// coroutines. It is created on first use, hidden, and excluded from saving. Unity's object
        /// truth test means a destroyed instance is created again.
        /// </summary>
        private sealed class RestoreRunner : MonoBehaviour
        {
            private const string RunnerName = "__OnAddTriggerRestoreRunner";
            private static RestoreRunner instance;

            public static RestoreRunner Instance
            {
                get
                {
                    if (instance)
                    {
                        return instance;
                    }

                    var runnerObject = new GameObject(RunnerName);
                    runnerObject.hideFlags = HideFlags.HideAndDontSave;
                    instance = runnerObject.AddComponent<RestoreRunner>();
                    return instance;
                }
            }
        }

        /// <summary>
        /// Set only for the restore wait, so OnRemove can stop it on the runner that started it.
        /// </summary>
        private Coroutine pendingRestoreCoroutine;
        private bool removed;

        public override void OnAdd()
        {
            removed = false;

            // A suppressed restore skips triggering entirely, including the inactive-core wait.
            if (installReason == AbilityInstallReason.Restore && data.SuppressOnRestore)
            {
                return;
            }

            if (!core.gameObject.activeInHierarchy)
            {
                if (installReason == AbilityInstallReason.Restore)
                {
                    pendingRestoreCoroutine = RestoreRunner.Instance.StartCoroutine(WaitForCoreActiveThenTrigger());
                    return;
                }

                Debug.LogWarning($"[{nameof(OnAddTrigger)}] Skipped: Core '{core.name}' is inactive");
                return;
            }

            // Runs on the core and is not tracked, so Delay checks removed before triggering.
            core.StartCoroutine(Delay());
        }

        public override void OnRemove()
        {
            removed = true;

            if (pendingRestoreCoroutine == null)
            {
                return;
            }

            RestoreRunner.Instance.StopCoroutine(pendingRestoreCoroutine);
            pendingRestoreCoroutine = null;
        }

        private IEnumerator Delay()
        {
            if (data.DelayOneFrame)
            {
                yield return null;
            }

            // The ability may have been removed, or the core destroyed, during the frame wait.
            if (removed || !core)
            {
                yield break;
            }

            Trigger(core);
        }

        private IEnumerator WaitForCoreActiveThenTrigger()
        {
            while (!removed && core && !core.gameObject.activeInHierarchy)
            {
                yield return null;
            }

            // Cleared so a later OnRemove does not try to stop this coroutine. From here on, the
            // removed check in Delay guards the trigger.
            pendingRestoreCoroutine = null;
            if (removed || !core || !core.gameObject.activeInHierarchy)
            {
                yield break;
            }

            yield return Delay();
        }
    }
}
