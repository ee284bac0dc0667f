/*
 * CoolDownUIManager connects the skill and ultimate CoolDownUI widgets to the static init events
 * of their player states. It points each widget's child hint at an input action and forwards buff
 * snapshots to CoolDownUtilities. UpdateBuffUI syncs a two-level map, buff type then source core,
 * of pooled BuffUI widgets to the snapshot. It spawns or reuses one widget per live source,
 * updates it, and returns widgets for vanished sources or types to the pool. The scratch
 * collections are static and shared across calls, so calls must not overlap.
 */
using System.Collections.Generic;
using DALROVO.AssetsSystem;
using DALROVO.BuffSystem;
using DALROVO.CoreSystem;
using DALROVO.Skill;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DALROVO
{
    public class CoolDownUIManager : MonoSingleton<CoolDownUIManager>
    {
        [SerializeField] Transform buffUIParent;
        [SerializeField] CoolDownUI skillUI;
        [SerializeField] CoolDownUI ultUI;
        [SerializeField] InputActionReference skillReference;
        [SerializeField] InputActionReference ultReference;
        /// <summary>
        /// Persists between UpdateBuffUI calls, so existing widgets are reused rather than
        /// respawned.
        /// </summary>
        readonly Dictionary<BuffType, Dictionary<Core, BuffUI>> uiMap = new();

        protected override void Awake()
        {
            base.Awake();
            // Each widget's child hint is told which input action it stands for.
            skillUI.GetComponentInChildren<PlayerActionHint>().SetReference(skillReference);
            ultUI.GetComponentInChildren<PlayerActionHint>().SetReference(ultReference);
        }

        void OnEnable()
        {
            // The events are static, so unsubscribing in OnDisable stops them holding and calling
            // a disabled manager.
            PlayerUltimateState.OnUltInit += HandleUltInit;
            PlayerSkillState.OnSkillInit += HandleSkillInit;
        }

        void OnDisable()
        {
            PlayerUltimateState.OnUltInit -= HandleUltInit;
            PlayerSkillState.OnSkillInit -= HandleSkillInit;
        }

        /// <summary>
        /// The mask picks which action's disable state drives the widget's overlay.
        /// </summary>
        void HandleSkillInit(SkillHandler skillHandler) => skillUI.InitSkillUI(skillHandler, PlayerActionDisableMask.Skill);

        void HandleUltInit(SkillHandler skillHandler) => ultUI.InitSkillUI(skillHandler, PlayerActionDisableMask.Ultimate);

        public void UpdateBuffUI(Dictionary<BuffType, Dictionary<Core, BuffHandler>> buffs)
        {
            CoolDownUtilities.UpdateBuffUI(buffs, uiMap, buffUIParent);
        }
    }

    public static class CoolDownUtilities
    {
        /// <summary>
        /// Reused scratch buffers; they are cleared before each use.
        /// </summary>
        static readonly HashSet<Core> _currentSources = new();
        static readonly List<KeyValuePair<Core, BuffUI>> _entriesToRemove = new();
        static readonly List<BuffType> _typesToRemove = new();

        public static void UpdateBuffUI(Dictionary<BuffType, Dictionary<Core, BuffHandler>> buffs,
            Dictionary<BuffType, Dictionary<Core, BuffUI>> uiMap,
            Transform layout)
        {
            foreach (KeyValuePair<BuffType, Dictionary<Core, BuffHandler>> kvp in buffs)
            {
                BuffType type = kvp.Key;
                Dictionary<Core, BuffHandler> categoryBuffs = kvp.Value;

                // The inner map is created the first time a buff type appears.
                if (!uiMap.TryGetValue(type, out Dictionary<Core, BuffUI> sourceMap))
                {
                    sourceMap = new Dictionary<Core, BuffUI>();
                    uiMap[type] = sourceMap;
                }

                // --- Add / update instances ---
                _currentSources.Clear();

                foreach (BuffHandler handler in categoryBuffs.Values)
                {
                    // Handlers that give no live entry are skipped. Their source is then absent
                    // from _currentSources, and its widget is removed below.
                    if (!BuffDisplayPresenter.TryCreateLiveEntry(handler, out BuffDisplayEntry entry))
                    {
                        continue;
                    }

                    // The widget is keyed by entry.SourceCore, not by the handler's dictionary
                    // key. Two handlers with the same source share one widget, and the last one
                    // updated wins.
                    _currentSources.Add(entry.SourceCore);

                    // The Unity null check also respawns widgets destroyed elsewhere.
                    if (!sourceMap.TryGetValue(entry.SourceCore, out BuffUI ui) || !ui)
                    {
                        ui = AssetsManager.Spawn<BuffUI>(POBAssets.PrefabConfig.BuffUI, layout);
                        // New widgets go to the end of the layout.
                        ui.transform.SetAsLastSibling();
                        sourceMap[entry.SourceCore] = ui;
                    }

                    ui.UpdateBuffUI(entry);
                }

                // --- Remove stale entries ---
                _entriesToRemove.Clear();

                // Stale entries are collected first, because removing from a Dictionary while
                // enumerating it throws.
                foreach (KeyValuePair<Core, BuffUI> entry in sourceMap)
                {
                    if (!_currentSources.Contains(entry.Key))
                    {
                        _entriesToRemove.Add(entry);
                    }
                }

                foreach (KeyValuePair<Core, BuffUI> stale in _entriesToRemove)
                {
                    if (stale.Value)
                    {
                        AssetsManager.ReturnObjectToPool(stale.Value.gameObject);
                    }

                    sourceMap.Remove(stale.Key);
                }
            }

            // --- Cleanup unused BuffType categories ---
            _typesToRemove.Clear();

            // A type present in buffs with an empty inner map is kept; its widgets were already
            // removed above.
            foreach (KeyValuePair<BuffType, Dictionary<Core, BuffUI>> typeEntry in uiMap)
            {
                if (!buffs.ContainsKey(typeEntry.Key))
                {
                    _typesToRemove.Add(typeEntry.Key);
                }
            }

            foreach (BuffType type in _typesToRemove)
            {
                foreach (BuffUI ui in uiMap[type].Values)
                {
                    if (ui)
                    {
                        AssetsManager.ReturnObjectToPool(ui.gameObject);
                    }
                }

                uiMap.Remove(type);
            }

            // Clearing afterwards drops references to cores and widgets until the next call.
            _currentSources.Clear();
            _entriesToRemove.Clear();
            _typesToRemove.Clear();
        }
    }
}
