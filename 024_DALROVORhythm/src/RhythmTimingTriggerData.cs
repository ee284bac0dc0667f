/*
 * Enumerations shared by the rhythm trigger and its presentation: how a session starts, where and
 * on which layer it shows, its lifecycle states, judged grades, cancel reasons and a flag set of
 * grades.
 */
using System;
using UnityEngine;
using DALROVO.AbilitySystem;
using DALROVO.AbilitySystem.TriggerComponents;

namespace DALROVO.Rhythm
{
    public enum RhythmActivationMode
    {
        AbilityExecuted,
        OnInstall
    }

    public enum RhythmDisplayMode
    {
        HUD,
        WorldSpace,
        Both
    }

    public enum RhythmHudLayer
    {
        CombatHud,
        Overlay
    }

    public enum RhythmSessionState
    {
        Idle,
        Preparing,
        Running,
        Paused,
        Judged,
        Completed,
        Canceled
    }

    public enum RhythmGrade
    {
        Miss,
        Good,
        Perfect
    }

    public enum RhythmCancelReason
    {
        Removed,
        Superseded,
        OwnerInvalid,
        TargetInvalid,
        InputUnavailable,
        PresentationUnavailable,
        PresentationFailed,
        ConfigInvalid,
        HostDisabled
    }

    /// <summary>
    /// Each grade has its own bit, so All equals 7 and None selects no grade.
    /// </summary>
    [Flags]
    public enum RhythmGradeMask
    {
        None = 0,
        Miss = 1 << 0,
        Good = 1 << 1,
        Perfect = 1 << 2,
        All = Miss | Good | Perfect
    }
}
