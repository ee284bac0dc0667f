namespace DALROVO
{
	using System;
	using TMPro;
	using UnityEngine;
	using UnityEngine.UI;

	/// <summary>
	/// 无人机天赋候选项。
	/// 一个实例表示某个天赋槽位里的一个候选天赋，不表示已经装备的天赋。
	/// </summary>
	public class DroneTalentOptionInfo : MonoBehaviour
	{
		/// <summary>
		/// 天赋名称节点名，由预制体约定保留。
		/// </summary>
		private const string NameTextName = "OptionName";

		/// <summary>
		/// 天赋描述节点名，由预制体约定保留。
		/// </summary>
		private const string DescriptionTextName = "OptionDescription";

		/// <summary>
		/// 天赋状态节点名，由预制体约定保留。
		/// </summary>
		private const string StateTextName = "OptionState";

		/// <summary>
		/// 当前选中标记节点名，由预制体约定保留。
		/// </summary>
		private const string SelectedMarkerName = "SelectedMarker";

		/// <summary>
		/// 天赋图标节点名，由预制体约定保留。
		/// </summary>
		private const string IconName = "OptionIcon";

		/// <summary>
		/// 天赋图标容器。
		/// Unity 预制体外部可继续通过 Inspector 引用替换节点。
		/// </summary>
		[SerializeField]
		private Image icon;

		/// <summary>
		/// 天赋名称文本。
		/// Unity 预制体外部可继续通过 Inspector 引用替换节点。
		/// </summary>
		[SerializeField]
		private TextMeshProUGUI nameText;

		/// <summary>
		/// 天赋描述文本。
		/// Unity 预制体外部可继续通过 Inspector 引用替换节点。
		/// </summary>
		[SerializeField]
		private TextMeshProUGUI descriptionText;

		/// <summary>
		/// 天赋状态文本。
		/// Unity 预制体外部可继续通过 Inspector 引用替换节点。
		/// </summary>
		[SerializeField]
		private TextMeshProUGUI stateText;

		/// <summary>
		/// 当前选中标记。
		/// Unity 预制体外部可继续通过 Inspector 引用替换节点。
		/// </summary>
		[SerializeField]
		private GameObject selectedMarker;

		/// <summary>
		/// 选择按钮。
		/// Unity 预制体外部可继续通过 Inspector 引用替换节点。
		/// </summary>
		[SerializeField]
		private Button button;

		/// <summary>
		/// 天赋候选项引用是否已完成一次自动绑定。
		/// </summary>
		private bool _wired;

		private void Awake()
		{
			AutoWireReferences();
		}

		/// <summary>
		/// 绑定一个天赋候选项，并把按钮点击转发给父级天赋行。
		/// </summary>
		public void Bind(DroneTalentDataSO talent, bool unlocked, bool selected, Action<DroneTalentDataSO> onClick)
		{
			AutoWireReferences();
			// The marker is resolved on every bind, not only once like the other references, so a
			// missing or misplaced marker is looked up again each time.
			ResolveSelectedMarker();
			DroneOptionViewBindingUtility.BindOption(icon,
				nameText,
				descriptionText,
				stateText,
				selectedMarker,
				button,
				talent ? talent.Icon : null,
				DroneTalentDisplayText.BuildName(talent),
				DroneTalentDisplayText.BuildDescription(talent),
				selected ? "Selected" : unlocked ? "Available" : "Locked",
				selected,
				unlocked,
				() => onClick?.Invoke(talent));
		}

		/// <summary>
		/// 解析当前选中标记的有效性。
		/// 如果 Inspector 引用缺失或挂错对象，就从候选项直接子节点里回退查找，避免 SelectedMarker 输出空引用。
		/// </summary>
		private void ResolveSelectedMarker()
		{
			selectedMarker = DroneOptionViewBindingUtility.ResolveDirectChildMarker(transform, selectedMarker, SelectedMarkerName);
		}

		/// <summary>
		/// 如果 Inspector 中未分配引用，则按预制体结构约定自动查找。
		/// </summary>
		private void AutoWireReferences()
		{
			// After the first call the auto-wire lookup is skipped, so Inspector values set later
			// are kept as they are.
			if (_wired)
			{
				return;
			}

			DroneOptionViewBindingUtility.AutoWireOption(transform,
				NameTextName,
				DescriptionTextName,
				StateTextName,
				SelectedMarkerName,
				IconName,
				ref button,
				ref nameText,
				ref descriptionText,
				ref stateText,
				ref selectedMarker,
				ref icon);

			_wired = true;
		}
	}

	internal static class DroneTalentDisplayText
	{
		/// <summary>
		/// Name fallback order: localized name, then DisplayName, then Id. A blank result at one
		/// step falls through to the next.
		/// </summary>
		public static string BuildName(DroneTalentDataSO talent)
		{
			if (!talent)
			{
				return "";
			}

			string localizedName = POBUtilities.LocalizationUtilities.GetDroneTalentName(talent.Id);
			if (!string.IsNullOrWhiteSpace(localizedName))
			{
				return localizedName;
			}

			if (!string.IsNullOrWhiteSpace(talent.DisplayName))
			{
				return talent.DisplayName;
			}

			return talent.Id;
		}

		public static string BuildDescription(DroneTalentDataSO talent)
		{
			if (!talent)
			{
				return "";
			}

			string localizedDescription = POBUtilities.LocalizationUtilities.GetDroneTalentDescription(talent.Id);
			if (!string.IsNullOrWhiteSpace(localizedDescription))
			{
				return localizedDescription;
			}

			// A null Description becomes an empty string, so the text field is never set to null.
			return talent.Description ?? "";
		}
	}
}
