using System.Collections.Generic;
using UnityEngine;
using LegacyInputActionType = DALROVO.InputHelper.InputActionType;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    /// <summary>
    /// Token helpers: the Gameplay action a token reads, the stick directions it stands for, and
    /// the mapping to and from the legacy action types. A direction counts as pressed once the
    /// stick passes PressThreshold along it.
    /// </summary>
    public static class InputTriggerTokenUtility
    {
        private const float PressThreshold = 0.5f;
        private const float MoveTolerance = 0.01f;

        private static readonly InputTriggerToken[] MoveTokens =
        {
            InputTriggerToken.Move,
            InputTriggerToken.MoveUp,
            InputTriggerToken.MoveDown,
            InputTriggerToken.MoveLeft,
            InputTriggerToken.MoveRight
        };

        public static bool IsMoveToken(InputTriggerToken token)
            => token is InputTriggerToken.Move or InputTriggerToken.MoveUp or InputTriggerToken.MoveDown
                or InputTriggerToken.MoveLeft or InputTriggerToken.MoveRight;

        /// <summary>
        /// Direction tokens all read the one Move action; every other token reads the action of its
        /// own name.
        /// </summary>
        public static string GetGameplayActionName(this InputTriggerToken token)
            => IsMoveToken(token) ? nameof(InputTriggerToken.Move) : token.ToString();

        public static bool IsPressed(InputTriggerToken token, Vector2 moveInput) => token switch
        {
            InputTriggerToken.Move => moveInput.magnitude >= PressThreshold,
            InputTriggerToken.MoveUp => moveInput.y >= PressThreshold,
            InputTriggerToken.MoveDown => moveInput.y <= -PressThreshold,
            InputTriggerToken.MoveLeft => moveInput.x <= -PressThreshold,
            InputTriggerToken.MoveRight => moveInput.x >= PressThreshold,
            _ => false
        };

        /// <summary>
        /// Started fires when the direction becomes pressed, Cancelled when it is released, and
        /// Performed while it stays pressed and the stick moves.
        /// </summary>
        public static bool ShouldTriggerMoveToken(InputTriggerToken token, InputPhase phase, Vector2 previousInput, Vector2 currentInput)
        {
            if (!IsMoveToken(token))
            {
                return false;
            }

            bool wasPressed = IsPressed(token, previousInput);
            bool isPressed = IsPressed(token, currentInput);
            return phase switch
            {
                InputPhase.Started => !wasPressed && isPressed,
                InputPhase.Cancelled => wasPressed && !isPressed,
                _ => isPressed && !Approximately(previousInput, currentInput)
            };
        }

        /// <summary>
        /// Fills results (cleared first) with Move and the directions that reach the phase between
        /// the two stick values.
        /// </summary>
        public static void CollectTriggeredMoveTokens(Vector2 previousInput, Vector2 currentInput, InputPhase phase, List<InputTriggerToken> results)
        {
            results.Clear();
            for (int i = 0; i < MoveTokens.Length; i++)
            {
                if (ShouldTriggerMoveToken(MoveTokens[i], phase, previousInput, currentInput))
                {
                    results.Add(MoveTokens[i]);
                }
            }
        }

        public static bool Approximately(Vector2 a, Vector2 b)
            => Mathf.Abs(a.x - b.x) <= MoveTolerance && Mathf.Abs(a.y - b.y) <= MoveTolerance;

        /// <summary>
        /// The index after the step when the expected token at index is a direction the stick now
        /// presses; otherwise index itself.
        /// </summary>
        public static int AdvanceSequenceIndex(IReadOnlyList<InputTriggerToken> expected, int index, Vector2 moveInput)
        {
            if (expected == null || index < 0 || index >= expected.Count)
            {
                return index;
            }

            var token = expected[index];
            return IsMoveToken(token) && IsPressed(token, moveInput) ? index + 1 : index;
        }

        /// <summary>
        /// Among directions that started together, prefers the expected one, then the sequence's
        /// first token, then the first that started.
        /// </summary>
        public static InputTriggerToken PickSequenceCandidate(InputTriggerToken expectedToken, InputTriggerToken firstToken, IReadOnlyList<InputTriggerToken> startedTokens)
        {
            if (startedTokens == null || startedTokens.Count == 0)
            {
                return InputTriggerToken.None;
            }

            for (int i = 0; i < startedTokens.Count; i++)
            {
                if (startedTokens[i] == expectedToken)
                {
                    return expectedToken;
                }
            }

            for (int i = 0; i < startedTokens.Count; i++)
            {
                if (startedTokens[i] == firstToken)
                {
                    return firstToken;
                }
            }

            return startedTokens[0];
        }

        public static InputTriggerToken MapLegacy(LegacyInputActionType actionType) => actionType switch
        {
            LegacyInputActionType.Move => InputTriggerToken.Move,
            LegacyInputActionType.Attack => InputTriggerToken.Attack,
            LegacyInputActionType.SecondaryAttack => InputTriggerToken.SecondaryAttack,
            LegacyInputActionType.Jump => InputTriggerToken.Jump,
            LegacyInputActionType.Dash => InputTriggerToken.Dash,
            LegacyInputActionType.Skill => InputTriggerToken.Skill,
            LegacyInputActionType.Ultimate => InputTriggerToken.Ultimate,
            LegacyInputActionType.Interact => InputTriggerToken.Interact,
            LegacyInputActionType.Pause => InputTriggerToken.Pause,
            LegacyInputActionType.Inventory => InputTriggerToken.Inventory,
            _ => InputTriggerToken.None
        };

        public static List<InputTriggerToken> MapLegacy(List<LegacyInputActionType> actionTypes)
        {
            var tokens = new List<InputTriggerToken>(actionTypes?.Count ?? 0);
            if (actionTypes == null) return tokens;
            foreach (var actionType in actionTypes) tokens.Add(MapLegacy(actionType));
            return tokens;
        }

        /// <summary>
        /// Directions fold into the legacy Move; the face buttons have no legacy type.
        /// </summary>
        public static LegacyInputActionType MapToLegacy(InputTriggerToken token) => token switch
        {
            InputTriggerToken.Move or InputTriggerToken.MoveUp or InputTriggerToken.MoveDown
                or InputTriggerToken.MoveLeft or InputTriggerToken.MoveRight => LegacyInputActionType.Move,
            InputTriggerToken.Attack => LegacyInputActionType.Attack,
            InputTriggerToken.SecondaryAttack => LegacyInputActionType.SecondaryAttack,
            InputTriggerToken.Jump => LegacyInputActionType.Jump,
            InputTriggerToken.Dash => LegacyInputActionType.Dash,
            InputTriggerToken.Skill => LegacyInputActionType.Skill,
            InputTriggerToken.Ultimate => LegacyInputActionType.Ultimate,
            InputTriggerToken.Interact => LegacyInputActionType.Interact,
            InputTriggerToken.Pause => LegacyInputActionType.Pause,
            InputTriggerToken.Inventory => LegacyInputActionType.Inventory,
            _ => LegacyInputActionType.None
        };

        public static List<LegacyInputActionType> MapToLegacy(List<InputTriggerToken> tokens)
        {
            var actionTypes = new List<LegacyInputActionType>(tokens?.Count ?? 0);
            if (tokens == null) return actionTypes;
            foreach (var token in tokens) actionTypes.Add(MapToLegacy(token));
            return actionTypes;
        }
    }
}
