/*
 * Shows one talent tier row: the tier name, then one option per non-null talent, reusing option
 * instances by index and hiding any left over. Each option reports its talent, and the row adds
 * its drone and tier before calling the panel's onSelect. Child references are filled once by node
 * name, on Awake or on the first Bind.
 */
namespace DALROVO
{
	using System;
	using System.Collections.Generic;
	using TMPro;
	using UnityEngine;
	using UnityEngine.UI;

	/// <summary>
	/// 无人机天赋槽位行。
	/// 一个实例表示“某个无人机的某个天赋槽”，下面挂多个候选天赋项供玩家选择。
	/// </summary>
	public class DroneTalentTierInfo : MonoBehaviour
	{
		/// <summary>
		/// 天赋槽名称节点名，由预制体约定保留。
		/// </summary>
		private const string TierNameTextName = "SlotName";

		/// <summary>
		/// 候选天赋预制体名称，由预制体约定保留。
		/// </summary>
		private const string OptionTemplateName = "OptionTemplate";

		/// <summary>
		/// 候选天赋容器名称，由预制体约定保留。
		/// </summary>
		private const string OptionParentName = "OptionParent";

		/// <summary>
		/// 天赋槽名称文本。
		/// Unity 预制体外部可继续通过 Inspector 引用替换节点。
		/// </summary>
		[SerializeField]
		private TextMeshProUGUI tierNameText;

		/// <summary>
		/// 候选天赋预制体。
		/// Unity 预制体外部可继续通过 Inspector 引用替换节点。
		/// </summary>
		[SerializeField]
		private DroneTalentOptionInfo optionPrefab;

		/// <summary>
		/// 候选天赋实例容器。
		/// Unity 预制体外部可继续通过 Inspector 引用替换节点。
		/// </summary>
		[SerializeField]
		private Transform optionParent;

		/// <summary>
		/// 候选天赋实例缓存。
		/// 重复绑定时复用已有实例，避免反复实例化。
		/// </summary>
		private readonly List<DroneTalentOptionInfo> optionInstances = new List<DroneTalentOptionInfo>();

		/// <summary>
		/// 天赋槽引用是否已完成一次自动绑定。
		/// </summary>
		private bool _wired;

		/// <summary>
		/// Wiring on Awake means the references are ready before the first Bind; Bind repeats the
		/// call, which returns at once after the first time.
		/// </summary>
		private void Awake()
		{
			AutoWireReferences();
		}

		/// <summary>
		/// 绑定本槽的当前天赋候选。
		/// 每个候选实例只负责显示自身状态并回传点击事件给无人机面板控制器。
		/// </summary>
		public void Bind(DroneDataSO drone,
			DroneTalentTierData tier,
			string selectedTalentId,
			IReadOnlyList<DroneTalentDataSO> talents,
			Action<DroneDataSO, DroneTalentTierData, DroneTalentDataSO> onSelect)
		{
			AutoWireReferences();
			if (tierNameText)
			{
				tierNameText.text = BuildName(tier);
			}

			// Without a template, a container, a drone or a tier no options can be shown, so every
			// existing option is hidden; the tier name above is still set.
			if (!optionPrefab || !optionParent || drone == null || tier == null)
			{
				HideExtraOptions(0);
				return;
			}

			if (talents == null)
			{
				HideExtraOptions(0);
				return;
			}

			DroneConfig droneConfig = POBAssets.DroneConfig;
			// Counts only non-null talents so options stay packed from index 0, and
			// HideExtraOptions starts right after the last one used.
			int visibleIndex = 0;
			foreach (DroneTalentDataSO talent in talents)
			{
				if (!talent)
				{
					continue;
				}

				DroneTalentOptionInfo option = GetOrCreateOption(visibleIndex);
				if (!option)
				{
					continue;
				}

				option.gameObject.SetActive(true);
				// Unlock state comes from the global drone config, and the option counts as
				// selected when its id equals the saved talent id for this tier.
				option.Bind(talent,
					DroneSelectionManager.IsTalentUnlockedForSelection(droneConfig, talent),
					talent.Id == selectedTalentId,
					(selected) => onSelect?.Invoke(drone, tier, selected));
				visibleIndex++;
			}

			HideExtraOptions(visibleIndex);
		}

		/// <summary>
		/// Same reuse rule as the panel's rows: a live instance at the index is returned, a
		/// destroyed one is replaced in place, and otherwise a new one is appended; Bind asks for
		/// indexes in order, so Add puts it at the index.
		/// </summary>
		private DroneTalentOptionInfo GetOrCreateOption(int index)
		{
			if (index < optionInstances.Count && optionInstances[index])
			{
				return optionInstances[index];
			}

			if (!optionPrefab || !optionParent)
			{
				return null;
			}

			DroneTalentOptionInfo option = Instantiate(optionPrefab, optionParent);
			// 确保本地化字体绑定在无人机天赋候选项模板节点上。
			LocalizedUIFontManager.ApplyTo(option.gameObject);
			if (index < optionInstances.Count)
			{
				optionInstances[index] = option;
			}
			else
			{
				optionInstances.Add(option);
			}

			return option;
		}

		private void HideExtraOptions(int startIndex)
		{
			for (int i = startIndex; i < optionInstances.Count; i++)
			{
				if (optionInstances[i])
				{
					optionInstances[i].gameObject.SetActive(false);
				}
			}
		}

		/// <summary>
		/// Falls back to the tier id when the display name is blank, so the row never shows an
		/// empty title for a non-null tier.
		/// </summary>
		private static string BuildName(DroneTalentTierData tier)
		{
			if (tier == null)
			{
				return "";
			}

			if (!string.IsNullOrWhiteSpace(tier.DisplayName))
			{
				return tier.DisplayName;
			}

			return tier.TierId;
		}

		/// <summary>
		/// 如果 Inspector 中未分配引用，则按预制体结构约定自动查找。
		/// </summary>
		private void AutoWireReferences()
		{
			if (_wired)
			{
				return;
			}

			DroneOptionViewBindingUtility.AutoWireList(transform,
				TierNameTextName,
				OptionTemplateName,
				OptionParentName,
				ref tierNameText,
				ref optionPrefab,
				ref optionParent);
			// Marked as wired even if some nodes were not found, so later calls do not search
			// again.
			_wired = true;
		}
	}
}
