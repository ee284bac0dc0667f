/*
 * Holds one program-wide override of the attack telegraph line style and hit mode; while it is
 * set, the two Resolve methods return it in place of the defaults of the config passed in. TrySet
 * checks and stores the pair, hooks clean-up to game restart and room exit, and raises Changed.
 * Reset clears the override and unhooks both. Listeners re-read the resolved values when Changed
 * fires.
 */
using UnityEngine;

namespace DALROVO.FSMSystem
{
    public static class AttackTelegraphOverrides
    {
        public static bool HasOverride { get; private set; }
        public static AttackTelegraphLineStyle Style { get; private set; }
        public static AttackTelegraphHitMode HitMode { get; private set; }
        public static event System.Action Changed;

        public static bool TrySet(
            AttackTelegraphLineStyle style = AttackTelegraphLineStyle.Laser,
            AttackTelegraphHitMode hitMode = AttackTelegraphHitMode.StopAtFirstHit)
        {
            // Only these five styles and two hit modes are accepted; any other enum value, such as
            // a cast integer, returns false and leaves the state unchanged.
            var validStyle = style == AttackTelegraphLineStyle.Laser
                || style == AttackTelegraphLineStyle.Dashed
                || style == AttackTelegraphLineStyle.Chevron
                || style == AttackTelegraphLineStyle.Dots
                || style == AttackTelegraphLineStyle.Braid;
            var validHitMode = hitMode == AttackTelegraphHitMode.StopAtFirstHit
                || hitMode == AttackTelegraphHitMode.Penetrate;
            if (!validStyle || !validHitMode) return false;
            // Setting the same pair again returns true without raising Changed a second time.
            if (HasOverride && Style == style && HitMode == hitMode) return true;
            Style = style;
            HitMode = hitMode;
            HasOverride = true;
            // Unregistering before registering keeps a single subscription across repeated TrySet
            // calls.
            BaseEvent<RestartGameEvent>.Unregister(Reset);
            BaseEvent<RestartGameEvent>.Register(Reset);
            POBSceneManager.OnExitRoom -= HandleRoomExit;
            POBSceneManager.OnExitRoom += HandleRoomExit;
            Changed?.Invoke();
            return true;
        }

        public static AttackTelegraphLineStyle ResolveStyle(AttackTelegraphConfig settings)
        {
            if (!HasOverride) return settings.DefaultStyle;
            return Style;
        }

        public static AttackTelegraphHitMode ResolveHitMode(AttackTelegraphConfig settings)
        {
            if (!HasOverride) return settings.DefaultHitMode;
            return HitMode;
        }

        public static void Reset()
        {
            BaseEvent<RestartGameEvent>.Unregister(Reset);
            POBSceneManager.OnExitRoom -= HandleRoomExit;
            // Changed fires only when an override was actually cleared, so a Reset with nothing
            // set raises no event.
            var changed = HasOverride;
            HasOverride = false;
            Style = AttackTelegraphLineStyle.Laser;
            HitMode = AttackTelegraphHitMode.StopAtFirstHit;
            if (changed) Changed?.Invoke();
        }

        static void HandleRoomExit()
        {
            // The override is kept across room exits while a player exists and gameplay is
            // running; otherwise it is cleared.
            if (!Player.Instance || !Player.Instance.IsGameplayRuntimeActive) Reset();
        }

        /// <summary>
        /// Runs when a play session starts, so the static state and Changed subscribers from an
        /// earlier session are dropped.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetForPlaySession()
        {
            Reset();
            Changed = null;
        }
    }
}
