/*
 * Extends a weapon pickup with a bonus ability and a decoration. On enable, if the object is still
 * active and its current status has weapon data, the configured ability is given to that status as
 * its extra abilities, and the decoration prefab is instantiated once as a child. Disabling
 * destroys the decoration, so the next enable creates a fresh one. Showing the interaction alert
 * appends the hint suffix to the prompt text unless the text already contains it.
 */
using System.Collections.Generic;
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using DALROVO.Item;
using TMPro;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// 幸运武器拾取物 —— 在普通 WeaponPickup 基础上附加一个额外 Ability，
    /// 并生成一个视觉装饰作为子物体。
    /// </summary>
    public class LuckyWeaponPickup : WeaponPickup
    {
        [SerializeField, Tooltip("拾取此武器时附加的额外 Ability 载体（任意 DALROVOItemDataSO，如新建一个 WeaponBlessingDataSO 或使用 KeepsakeDataSO，其 AbilityData 字段决定实际效果）。丢弃武器时自动移除")]
        private POBItemDataSO bonusAbility;

        [SerializeField, Tooltip("幸运 pickup 额外生成的装饰物（粒子等），作为子物体实例化")]
        private GameObject luckyDecorationPrefab;

        [SerializeField, Tooltip("进入交互范围时附加到提示文本末尾的后缀")]
        private string luckyHintSuffix = "（附带祝福）";

        /// <summary>
        /// The single live decoration; SpawnDecoration does nothing while it is set.
        /// </summary>
        private GameObject decorationInstance;

        protected override void OnEnable()
        {
            base.OnEnable();

            // Setup is skipped if the object is no longer active after base.OnEnable.
            if (!gameObject.activeSelf)
            {
                return;
            }

            // Without weapon data there is nothing to bless, so neither the ability nor the
            // decoration is added.
            if (CurrentStatus?.WeaponData == null)
            {
                return;
            }

            AttachBonusAbility();
            SpawnDecoration();
        }

        protected override void OnDisable()
        {
            base.OnDisable();

            if (decorationInstance != null)
            {
                Destroy(decorationInstance);
                decorationInstance = null;
            }
        }

        private void AttachBonusAbility()
        {
            if (bonusAbility == null)
            {
                return;
            }

            var status = CurrentStatus;
            if (status?.WeaponData == null)
            {
                return;
            }

            // Passes a one-element collection holding only the bonus ability.
            status.SetExtraAbilities(new[] { bonusAbility } as IEnumerable<POBItemDataSO>);
        }

        private void SpawnDecoration()
        {
            if (luckyDecorationPrefab == null)
            {
                return;
            }

            if (decorationInstance != null)
            {
                return;
            }

            // Parented to the pickup, so it follows the pickup and is destroyed along with it.
            decorationInstance = Instantiate(luckyDecorationPrefab, transform.position, Quaternion.identity, transform);
        }

        protected override void EnableInteractionAlert()
        {
            base.EnableInteractionAlert();

            // 只追加一次，避免重复拼接后缀。
            if (string.IsNullOrEmpty(luckyHintSuffix) || interactiveText == null)
            {
                return;
            }

            // Checking with Contains keeps the suffix from being added more than once. Example: a
            // prompt shown twice gets the suffix once, with a single space before it.
            if (!interactiveText.text.Contains(luckyHintSuffix))
            {
                interactiveText.text += " " + luckyHintSuffix;
            }
        }
    }
}
