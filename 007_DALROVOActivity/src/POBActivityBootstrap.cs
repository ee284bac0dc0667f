/*
 * Collects Cores as they enable after the scene loads, plus those already active at Start, and
 * hands them to the activity world in LateUpdate. A persistent host object is created
 * automatically. Collection only starts if the default profile exists and is enabled. Cores wait
 * in a set until a world can be obtained.
 */
using DALROVO.CoreSystem;
using System.Collections.Generic;
using UnityEngine;

namespace DALROVO.Activity
{
    public sealed class POBActivityBootstrap : MonoBehaviour
    {
        private bool subscribed;
        private readonly HashSet<Core> pending = new HashSet<Core>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            GameObject host = new("POB Activity Bootstrap"); DontDestroyOnLoad(host); host.AddComponent<POBActivityBootstrap>();
        }
        private void OnEnable()
        {
            POBActivityProfile profile = POBActivityProfile.LoadDefault(); if (!profile || !profile.Enabled) return;
            Core.OnCoreEnable += HandleEnabled; subscribed = true;
        }
        private void OnDisable()
        {
            if (subscribed) Core.OnCoreEnable -= HandleEnabled; subscribed = false; pending.Clear();
        }
        private void Start()
        {
            if (!subscribed) return;
            // Picks up cores that were already active before the handler was attached; the set
            // drops any that the event also reported.
            foreach (Core core in CoreManager.ActiveCores) HandleEnabled(core);
        }
        private void HandleEnabled(Core core) { if (core) pending.Add(core); }
        private void LateUpdate()
        {
            // Cores stay pending until TryGet succeeds, which needs a GameManager to exist, so
            // nothing is lost if one appears later.
            if (pending.Count == 0 || !POBActivityWorld.TryGet(out POBActivityWorld world)) return;
            foreach (Core core in pending) if (core) world.EnqueueRegistration(core);
            pending.Clear();
        }
    }
}
