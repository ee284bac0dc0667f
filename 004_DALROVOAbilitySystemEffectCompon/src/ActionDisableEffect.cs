/*
 * Disables player action entries (weapons, skills, ultimate) on a resolved Player, either until
 * this component is removed or for a duration on the target Core's local clock. Each disable is a
 * token from the player's ActionDisableRegistry. When the equip policy asks for it, a second token
 * from WeaponEquipDisableRegistry is also taken, and the masked weapon slots are dropped. Tokens
 * are tracked per player or per ActiveDurationToken, so removal takes back exactly what this
 * effect added. Once a token is registered, running actions covered by the mask are cancelled by
 * the weapon and ultimate policies. OnRemove releases everything still held.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using UnityEngine.AddressableAssets;
using DALROVO.AbilitySystem;
using DALROVO.CoreSystem;
using DALROVO.Weapons;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [MovedFrom(true, null, "POB.Runtime")]
    public class ActionDisableEffect : EffectComponent<ActionDisableEffectData>
    {
        /// <summary>
        /// At most one installed token per player. Repeated executions reuse it while the registry
        /// still contains it.
        /// </summary>
        private readonly Dictionary<DALROVO.Player, object> installedTokens = new();
        private readonly Dictionary<DALROVO.Player, object> installedWeaponEquipTokens = new();
        /// <summary>
        /// Each ForDuration execution adds its own entry, so overlapping durations stack
        /// independently. An entry leaves the list when its timer fires or on OnRemove.
        /// </summary>
        private readonly List<ActiveDurationToken> durationTokens = new();

        public override void ExecuteEffect(DALROVO.CoreSystem.Core target)
        {
            // An empty mask registers no token and cancels nothing.
            if (data.Actions == PlayerActionDisableMask.None) return;
            DALROVO.CoreSystem.Core targetCore = ResolveTarget(target);
            // Targets that don't resolve, or aren't players, are skipped silently. The Player
            // component must be on the Core's Root.
            if (targetCore == null || !targetCore.IsPlayer || targetCore.Root == null ||
                !targetCore.Root.TryGetComponent(out DALROVO.Player player))
                return;

            bool registered = data.LifetimeMode == ActionDisableLifetimeMode.WhileInstalled
                ? RegisterInstalledToken(player)
                : RegisterDurationToken(player, targetCore);
            // Cancellation runs only after a token exists. A ForDuration config with Duration <= 0
            // neither disables nor cancels.
            if (!registered) return;

            player.CancelDisabledActiveActions(data.Actions, data.WeaponPolicy, data.UltimatePolicy);
        }

        public override void OnRemove()
        {
            // Keys are copied to arrays because the Clear methods remove from the collections
            // being iterated.
            foreach (DALROVO.Player player in installedTokens.Keys.ToArray())
                ClearInstalledToken(player);
            foreach (DALROVO.Player player in installedWeaponEquipTokens.Keys.ToArray())
                ClearInstalledWeaponEquipToken(player);

            foreach (ActiveDurationToken active in durationTokens.ToArray())
                ClearDurationToken(active);
        }

        private bool RegisterInstalledToken(DALROVO.Player player)
        {
            // 先按 Ability 实例幂等；不可让第二个请求顶掉第一个来源。
            if (installedTokens.TryGetValue(player, out object existing) &&
                player.ActionDisableRegistry.Contains(existing))
            {
                // Even on reuse, the weapon-equip token is still ensured, since it may be missing
                // while the action token survives.
                RegisterInstalledWeaponEquipToken(player);
                return true;
            }

            // A stored token that the registry no longer contains is replaced by a fresh one.
            installedTokens[player] = player.ActionDisableRegistry.Add(data.Actions);
            RegisterInstalledWeaponEquipToken(player);
            return true;
        }

        private bool RegisterDurationToken(DALROVO.Player player, DALROVO.CoreSystem.Core targetCore)
        {
            if (data.Duration <= 0f) return false;

            var active = new ActiveDurationToken(player, player.ActionDisableRegistry.Add(data.Actions));
            durationTokens.Add(active);
            RegisterDurationWeaponEquipToken(active);
            // If registering the equip token left this entry out of the list, no timer starts and
            // the call reports failure.
            if (!durationTokens.Contains(active)) return false;
            Tween cleanupTween = null;
            // Clears this entry after Duration seconds of targetCore's local time and links the
            // tween to the player's GameObject. The extra callback clears active.Tween only while
            // the entry is live and still holds this tween, so a stale callback cannot wipe a
            // newer handle.
            cleanupTween = LocalTimeTweenBinding
                .DelayedCall(data.Duration, () => ClearDurationToken(active),
                    targetCore,
                    () =>
                    {
                        if (!durationTokens.Contains(active) || active.Tween != cleanupTween) return;
                        // 只在仍处于计时期的 token 上清空引用。
                        active.Tween = null;
                    })
                .SetLink(player.gameObject);
            active.Tween = cleanupTween;
            return true;
        }

        private void ClearInstalledToken(DALROVO.Player player)
        {
            if (!installedTokens.TryGetValue(player, out object token)) return;
            // Unity null check: for a destroyed player, only the dictionary entry is dropped and
            // the registry is not touched.
            if (player) player.ActionDisableRegistry.Remove(token);
            installedTokens.Remove(player);
        }

        private void ClearInstalledWeaponEquipToken(DALROVO.Player player)
        {
            if (!installedWeaponEquipTokens.TryGetValue(player, out object token)) return;
            if (player) player.WeaponEquipDisableRegistry.Remove(token);
            installedWeaponEquipTokens.Remove(player);
        }

        private void ClearDurationToken(ActiveDurationToken active)
        {
            // Remove doubles as an idempotence guard. The timer and OnRemove can both reach here,
            // but only the first call proceeds.
            if (!durationTokens.Remove(active)) return;
            if (active.Player)
            {
                active.Player.ActionDisableRegistry.Remove(active.Token);
                active.Player.WeaponEquipDisableRegistry.Remove(active.WeaponEquipToken);
            }
            // The handle is cleared before Kill, so the tween's own callback sees a mismatch and
            // does nothing. Kill(false) stops the tween without completing it.
            Tween tween = active.Tween;
            active.Tween = null;
            tween?.Kill(false);
        }

        /// <summary>
        /// Needs the DropEquippedAndBlockPickup policy plus at least one weapon bit. Example:
        /// Actions = Skill alone never blocks equipping.
        /// </summary>
        private bool ShouldBlockWeaponEquip =>
            data.WeaponEquipPolicy == DisabledWeaponEquipPolicy.DropEquippedAndBlockPickup &&
            GetWeaponEquipMask() != PlayerActionDisableMask.None;

        private PlayerActionDisableMask GetWeaponEquipMask() =>
            data.Actions & (PlayerActionDisableMask.PrimaryWeapon | PlayerActionDisableMask.SecondaryWeapon);

        private void RegisterInstalledWeaponEquipToken(DALROVO.Player player)
        {
            if (!ShouldBlockWeaponEquip) return;
            // A live existing token is kept, and weapons are not dropped a second time.
            if (installedWeaponEquipTokens.TryGetValue(player, out object existing) &&
                player.WeaponEquipDisableRegistry.Contains(existing)) return;
            installedWeaponEquipTokens[player] = player.WeaponEquipDisableRegistry.Add(GetWeaponEquipMask());
            player.DropWeaponsByActionDisable(GetWeaponEquipMask());
        }

        private void RegisterDurationWeaponEquipToken(ActiveDurationToken active)
        {
            if (!ShouldBlockWeaponEquip) return;
            DALROVO.Player player = active.Player;
            // Each duration entry gets its own equip token, stored on the entry so
            // ClearDurationToken removes it with the action token.
            active.WeaponEquipToken = player.WeaponEquipDisableRegistry.Add(GetWeaponEquipMask());
            player.DropWeaponsByActionDisable(GetWeaponEquipMask());
        }

        /// <summary>
        /// 持续禁用必须持有真实 token 和本地时钟 handle；不能为同一 Ability 再造第二套计时语义。
        /// </summary>
        private sealed class ActiveDurationToken
        {
            public ActiveDurationToken(DALROVO.Player player, object token)
            {
                Player = player;
                Token = token;
            }

            public DALROVO.Player Player { get; }
            public object Token { get; }
            /// <summary>
            /// Stays null when equip blocking is off.
            /// </summary>
            public object WeaponEquipToken { get; set; }
            /// <summary>
            /// The pending cleanup tween. It is nulled once cleared, so it is killed at most once.
            /// </summary>
            public Tween Tween { get; set; }
        }
    }

    /// <summary>
    /// 动作禁用效果数据
    /// </summary>
    [Serializable]
    [MovedFrom(true, null, "POB.Runtime")]
    [AbilityComponentDoc(AbilityComponentDocCategory.Ability, "禁用玩家动作",
        "临时或随 Ability 生命周期禁用玩家的武器、技能和大招入口。",
        "适合沉默、缴械、封印大招和特定状态下的输入限制。只对解析出的 Player 目标生效，非 Player 目标会静默跳过。可配置是否把当前武器动作顶出、是否弹出并暂时禁止拿取对应武器槽位，以及禁用大招时是否结束当前大招。")]
    public class ActionDisableEffectData : EffectComponentData<ActionDisableEffect>
    {
        [field: SerializeField, Tooltip("要禁用的玩家动作入口。可组合主武器、副武器、技能和大招。")]
        public PlayerActionDisableMask Actions { get; private set; }

        /// <summary>
        /// True when Actions includes either weapon bit.
        /// </summary>
        private bool ShowsWeaponPolicy => (Actions & (PlayerActionDisableMask.PrimaryWeapon | PlayerActionDisableMask.SecondaryWeapon)) != 0;
        private bool ShowsUltimatePolicy => (Actions & PlayerActionDisableMask.Ultimate) != 0;

        [field: SerializeField, Tooltip("禁用武器时，是否把当前正在执行的对应武器动作切回 Idle。")]
        public DisabledActiveActionPolicy WeaponPolicy { get; private set; }

        [field: SerializeField, Tooltip("禁用武器时，是否把对应槽位的已持有武器弹出，并在禁用期间阻止拾取或替换。")]
        public DisabledWeaponEquipPolicy WeaponEquipPolicy { get; private set; }

        [field: SerializeField, Tooltip("跟随 Ability 卸载清理，或按持续时间自动恢复。")]
        public ActionDisableLifetimeMode LifetimeMode { get; private set; } = ActionDisableLifetimeMode.ForDuration;

        /// <summary>
        /// The inspector enforces at least 0.1, and RegisterDurationToken still rejects values
        /// &lt;= 0 at runtime.
        /// </summary>
        [field: SerializeField, Tooltip("ForDuration 模式下的禁用秒数，使用目标 Core 的本地时间。"), Min(0.1f)]
        public float Duration { get; private set; } = 1f;

        [field: SerializeField, Tooltip("禁用大招时，是否结束持续大招或取消尚未触发的大招前摇。")]
        public DisabledActiveActionPolicy UltimatePolicy { get; private set; } = DisabledActiveActionPolicy.CancelActiveAction;
    }
}
