/*
 * A static hub between race logic and its UI. It keeps a two-way map between lane indices and
 * runner transforms, stores the start and finish positions, and forwards setup, finish, retire and
 * enable notifications to UI subscribers. Its static constructor registers TryShowHorseSkillPrompt
 * with PopupTextDisplayRouter. A prompt therefore reaches the UI only after EnableUI, and only for
 * a runner registered to a lane. LabGroup is a serialized record of an icon, an enemy group
 * transform, a room-count window and a weight, which LabBlock rolls from.
 */
using System;
using System.Collections.Generic;
using DALROVO.AbilitySystem.EffectComponents;
using DALROVO.UI;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO
{
    [Serializable]
    [MovedFrom(true, null, "POB.Runtime")]
    public struct LabGroup
    {
        [field: SerializeField] public Sprite Icon { get; private set; }
        [field: SerializeField] public Transform EnemeyGroup { get; private set; }
        [field: SerializeField] public float StartTotalRoomCount { get; private set; }
        [field: SerializeField] public float EndTotalRoomCount { get; private set; }
        /// <summary>
        /// Weight that LabBlock passes to RandomHelper.SelectRandom when choosing which group a
        /// selector offers.
        /// </summary>
        [field: SerializeField] public int Weight { get; private set; }

    }

    [MovedFrom(true, null, "POB.Runtime")]
    public static class HorseRaceManager
    {
        /// <summary>
        /// runnerMap and runnerLaneMap mirror each other: RegisterRunner keeps each lane to one
        /// runner and each runner to one lane, and ClearRunners empties both together.
        /// </summary>
        private static readonly Dictionary<int, Transform> runnerMap = new();
        private static readonly Dictionary<Transform, int> runnerLaneMap = new();
        private static bool uiEnabled;

        /// <summary>
        /// The static constructor runs before any member is first used, so the prompt handler is in
        /// place before any race code calls in.
        /// </summary>
        static HorseRaceManager()
        {
            PopupTextDisplayRouter.SetHorseRaceLanePromptHandler(TryShowHorseSkillPrompt);
        }

        // UI 事件
        public static event Action<List<HorseSnapshot>> OnRaceSetupUI;
        public static event Action<int, int> OnHorseFinishUI;
        public static event Action<int> OnHorseRetireUI;
        public static event Action<bool> OnEnableUI;
        /// <summary>
        /// Arguments are the lane index from runnerLaneMap, then the text, colour, duration and
        /// icon passed to TryShowHorseSkillPrompt.
        /// </summary>
        public static event Action<int, string, Color, float, Sprite> OnHorseSkillPromptUI;

        // 数据访问
        public static Vector3 StartPos { get; private set; }
        public static Vector3 FinishPos { get; private set; }

        public static void SetPos(Vector3 startPos, Vector3 endPos)
        {
            StartPos = startPos;
            FinishPos = endPos;
        }

        public static void RegisterRunner(int laneIndex, Transform runner)
        {
            // The runner that held this lane loses its reverse entry, so it no longer resolves to
            // a lane it has been replaced on.
            if (runnerMap.TryGetValue(laneIndex, out var oldRunner) && oldRunner)
            {
                runnerLaneMap.Remove(oldRunner);
            }

            // A null or destroyed runner just frees the lane.
            if (!runner)
            {
                runnerMap.Remove(laneIndex);
                return;
            }

            // A runner moving lanes vacates its old one. Example: A on lane 1, then
            // RegisterRunner(2, A) removes lane 1 and maps 2 to A and A to 2.
            if (runnerLaneMap.TryGetValue(runner, out var oldLaneIndex) && oldLaneIndex != laneIndex)
            {
                runnerMap.Remove(oldLaneIndex);
            }

            runnerMap[laneIndex] = runner;
            runnerLaneMap[runner] = laneIndex;
        }

        public static bool TryGetRunner(int laneIndex, out Transform runner)
        {
            return runnerMap.TryGetValue(laneIndex, out runner);
        }

        public static bool TryGetLaneIndex(Transform runner, out int laneIndex)
        {
            // The Unity null check makes destroyed runners fail; the 0 written on failure must not
            // be read as lane 0.
            if (runner && runnerLaneMap.TryGetValue(runner, out laneIndex))
            {
                return true;
            }

            laneIndex = 0;
            return false;
        }

        public static void ClearRunners()
        {
            runnerMap.Clear();
            runnerLaneMap.Clear();
        }

        public static void EnableUI()
        {
            uiEnabled = true;
            OnEnableUI?.Invoke(true);
        }

        public static void DisableUI()
        {
            uiEnabled = false;
            OnEnableUI?.Invoke(false);
        }

        public static bool TryShowHorseSkillPrompt(Transform runner, string text, Color color, float duration, Sprite icon = null)
        {
            // False means nothing was shown: UI off, runner not on a lane, or no subscriber.
            if (!uiEnabled || !TryGetLaneIndex(runner, out var laneIndex) || OnHorseSkillPromptUI == null) return false;

            OnHorseSkillPromptUI.Invoke(laneIndex, text, color, duration, icon);
            return true;
        }
        public static void RaceSetup(List<HorseSnapshot> onRaceSetupUI) => OnRaceSetupUI?.Invoke(onRaceSetupUI);
        public static void HorseFinish(int index, int rank) => OnHorseFinishUI?.Invoke(index, rank);
        public static void HorseRetire(int index) => OnHorseRetireUI?.Invoke(index);
    }
}
