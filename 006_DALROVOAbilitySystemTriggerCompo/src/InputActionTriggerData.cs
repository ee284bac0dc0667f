/*
 * Stores the settings of a player-input trigger and keeps two parallel forms of the same keys in
 * step: InputTriggerToken fields edited in the inspector and hidden InputActionType fields. On
 * load, legacy values fill any token field that is still empty, and then every legacy field is
 * rewritten from the tokens. Before save, the legacy fields are rewritten again, so the tokens win
 * whenever both forms hold values.
 */
using System.Collections.Generic;
using DALROVO.InputHelper;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    [MovedFrom(true, null, "DALROVO.Runtime")]
    [System.Serializable]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Trigger,
        "玩家输入",
        "监听玩家输入，支持单键、组合键和序列键。",
        "这个 Trigger 只对 Player Core 生效，并且会自动跟随 Input System 的改键结果。适合隐藏指令、额外派生技能、职业连段前置，或需要组合键/序列键才能触发的能力。支持把 Move 拆成上下左右方向 token。"
    )]
    public class InputActionTriggerData : TriggerComponentData<InputActionTrigger>, ISerializationCallbackReceiver
    {
        /// <summary>输入模式：单键/组合键/序列键</summary>
        [field: SerializeField] public InputTriggerMode Mode { get; private set; }
        /// <summary>
        /// Key for a single-key trigger. When it is None on load and ActionType is set,
        /// MigrateLegacyFields fills it from ActionType.
        /// </summary>
        [field: SerializeField] public InputTriggerToken ActionToken { get; private set; }
        [field: SerializeField] public InputPhase Phase { get; private set; }
        [field: SerializeField] public List<InputTriggerToken> ComboTokens { get; private set; } = new();
        [field: SerializeField, Tooltip("所有 Action 必须在此时间窗口内按下"), Range(0.05f, 0.5f)] public float ComboTolerance { get; private set; } = 0.15f;
        [field: SerializeField] public List<InputTriggerToken> SequenceTokens { get; private set; } = new();
        [field: SerializeField] public bool EnableTimeout { get; private set; } = true;
        [field: SerializeField, Range(0.5f, 10f)] public float SequenceTimeout { get; private set; } = 2f;
        [field: SerializeField, Tooltip("按下不属于序列中下一步的 Action 时重置进度")] public bool ResetOnWrongInput { get; private set; } = true;
        [field: SerializeField] public SequenceVisualConfig VisualConfig { get; private set; } = new SequenceVisualConfig();

        /// <summary>
        /// Hidden mirrors of the token fields. SyncLegacyFieldsFromTokens overwrites all three on
        /// every load and save, so they never carry independent data.
        /// </summary>
        [field: SerializeField, HideInInspector] public InputActionType ActionType { get; private set; }
        [field: SerializeField, HideInInspector] public List<InputActionType> ComboActions { get; private set; } = new();
        [field: SerializeField, HideInInspector] public List<InputActionType> SequenceActions { get; private set; } = new();

        /// <summary>
        /// Unity calls this before writing the object, so the stored legacy fields match the
        /// current tokens.
        /// </summary>
        public void OnBeforeSerialize()
        {
            SyncLegacyFieldsFromTokens();
        }

        public void OnAfterDeserialize()
        {
            // Migration must run first. In the reverse order, the sync would overwrite the legacy
            // values with mappings of still-empty tokens, and the old data would be lost.
            MigrateLegacyFields();
            SyncLegacyFieldsFromTokens();
        }

        private void MigrateLegacyFields()
        {
            // Any list or the visual config may be null after deserialization. Replacing them
            // keeps the Count checks below from throwing.
            ComboTokens ??= new List<InputTriggerToken>();
            SequenceTokens ??= new List<InputTriggerToken>();
            VisualConfig ??= new SequenceVisualConfig();
            ComboActions ??= new List<InputActionType>();
            SequenceActions ??= new List<InputActionType>();

            if (ActionToken == InputTriggerToken.None && ActionType != InputActionType.None)
            {
                ActionToken = InputTriggerTokenUtility.MapLegacy(ActionType);
            }

            // A token list takes legacy values only when it is empty, so existing tokens are never
            // replaced. For example, an empty ComboTokens and two ComboActions give ComboTokens
            // the two mapped tokens.
            if (ComboTokens.Count == 0 && ComboActions.Count > 0)
            {
                ComboTokens = InputTriggerTokenUtility.MapLegacy(ComboActions);
            }

            if (SequenceTokens.Count == 0 && SequenceActions.Count > 0)
            {
                SequenceTokens = InputTriggerTokenUtility.MapLegacy(SequenceActions);
            }
        }

        private void SyncLegacyFieldsFromTokens()
        {
            ComboTokens ??= new List<InputTriggerToken>();
            SequenceTokens ??= new List<InputTriggerToken>();
            ComboActions ??= new List<InputActionType>();
            SequenceActions ??= new List<InputActionType>();

            // Each legacy field is replaced outright, not merged, so edits made directly to
            // ComboActions or SequenceActions do not survive the next load or save.
            ActionType = InputTriggerTokenUtility.MapToLegacy(ActionToken);
            ComboActions = InputTriggerTokenUtility.MapToLegacy(ComboTokens);
            SequenceActions = InputTriggerTokenUtility.MapToLegacy(SequenceTokens);
        }
    }
}
