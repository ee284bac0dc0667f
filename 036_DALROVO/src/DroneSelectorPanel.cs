/*
 * Builds the pre-battle drone picker: each time the panel opens it rebuilds one list item per
 * selectable drone view, chooses which view the details area shows, and fills the info texts and
 * talent rows for it. List items raise static focus and select events. PreviewDrone only swaps the
 * details target. SelectDrone saves the choice through DroneSelectionManager, then re-highlights
 * the cached items and redraws the details. Talent rows are reused by index from
 * talentTierInstances, or, with no row prefab, rebuilt in code as plain fallback rows. Child
 * references are looked up by node name once, and EnsureRuntimeLayout reapplies layout-group
 * settings under MainContent.
 */
namespace DALROVO
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using TMPro;
	using UnityEngine;
	using UnityEngine.UI;

	/// <summary>
	/// 无限塔战前无人机选择面板。
	/// 功能：
	/// 1. 打开时加载所有可选择的无人机实例，并生成对应列表项。
	/// 2. 聚焦列表项时预览无人机详情和天赋；点击列表项时选择该无人机。
	/// 3. 每个天赋槽可以选择一个天赋，选择结果由 DroneSelectionManager 处理。
	/// </summary>
	public class DroneSelectorPanel : BasePanel
	{
		/// <summary>
		/// 天赋行模板名称。
		/// 这里按 Unity 场景里的层级结构保留原写法。
		/// </summary>
		private const string TalentTierTemplateName = "TalentTierTemplate";

		/// <summary>
		/// 天赋行容器名称。
		/// 这里按 Unity 场景里的层级结构保留原写法。
		/// </summary>
		private const string TalentTierParentName = "TalentTiers";

		/// <summary>
		/// 主体内容区域名称。
		/// 这里按 Unity 场景里的层级结构保留原写法。
		/// </summary>
		private const string MainContentName = "MainContent";

		/// <summary>
		/// 无人机列表容器名称。
		/// 这里按 Unity 场景里的层级结构保留原写法。
		/// </summary>
		private const string ItemParentName = "Content";

		/// <summary>
		/// 无人机介绍文本名称。
		/// 这里按 Unity 场景里的层级结构保留原写法。
		/// </summary>
		private const string DescriptionTextName = "DescriptionText";

		/// <summary>
		/// 标题文本名称。
		/// 这里按 Unity 场景里的层级结构保留原写法。
		/// </summary>
		private const string InfoTitleName = "InfoTitle";

		/// <summary>
		/// 状态文本名称。
		/// 这里按 Unity 场景里的层级结构保留原写法。
		/// </summary>
		private const string InfoStateName = "InfoState";

		/// <summary>
		/// 概要文本名称。
		/// 这里按 Unity 场景里的层级结构保留原写法。
		/// </summary>
		private const string InfoSummaryName = "InfoSummary";

		/// <summary>
		/// 无人机列表项预制体。
		/// 父子预制体结构保持不变，场景引用丢失时继续自动绑定。
		/// </summary>
		[SerializeField]
		private DroneSelectorInfo itemPrefab;

		/// <summary>
		/// 无人机列表项容器。
		/// 父子预制体结构保持不变，场景引用丢失时继续自动绑定。
		/// </summary>
		[SerializeField]
		private Transform itemParent;

		/// <summary>
		/// 详情介绍文本。
		/// 父子预制体结构保持不变，场景引用丢失时继续自动绑定。
		/// </summary>
		[SerializeField]
		private TextMeshProUGUI descriptionText;

		/// <summary>
		/// 天赋行预制体。
		/// 父子预制体结构保持不变，场景引用丢失时继续自动绑定。
		/// </summary>
		[SerializeField]
		private DroneTalentTierInfo talentTierPrefab;

		/// <summary>
		/// 天赋行容器。
		/// 父子预制体结构保持不变，场景引用丢失时继续自动绑定。
		/// </summary>
		[SerializeField]
		private Transform talentTierParent;

		/// <summary>
		/// 详情标题文本。
		/// 父子预制体结构保持不变，场景引用丢失时继续自动绑定。
		/// </summary>
		[SerializeField]
		private TextMeshProUGUI infoTitleText;

		/// <summary>
		/// 详情状态文本。
		/// 父子预制体结构保持不变，场景引用丢失时继续自动绑定。
		/// </summary>
		[SerializeField]
		private TextMeshProUGUI infoStateText;

		/// <summary>
		/// 详情概要文本。
		/// 父子预制体结构保持不变，场景引用丢失时继续自动绑定。
		/// </summary>
		[SerializeField]
		private TextMeshProUGUI infoSummaryText;

		/// <summary>
		/// 当前缓存的实例列表，用于悬停预览和单击选择同步。
		/// </summary>
		private readonly List<DroneSelectorInfo> items = new List<DroneSelectorInfo>();

		/// <summary>
		/// 当前在详情区域展示的无人机实例。
		/// </summary>
		private DroneInstanceView selectedViewForDetails;

		/// <summary>
		/// 天赋行实例，父子预制体结构保持不变。
		/// </summary>
		private readonly List<DroneTalentTierInfo> talentTierInstances = new List<DroneTalentTierInfo>();

		/// <summary>
		/// 动态 UI 引用是否已经完成一次自动绑定。
		/// </summary>
		private bool _panelWired;

		/// <summary>
		/// Wiring and layout run here so the fields are already filled before the first OnEnter;
		/// later calls to AutoWirePanelReferences return at once because _panelWired is set.
		/// </summary>
		private void Awake()
		{
			AutoWirePanelReferences();
			EnsureRuntimeLayout();
		}

		/// <summary>
		/// UI 打开时刷新运行时无人机、重建列表并注册列表项事件。
		/// </summary>
		public override void OnEnter()
		{
			DroneSelectionManager.RefreshRuntimeGrantIfPlayerExists();
			Refresh();
			// Removing before adding leaves exactly one PreviewDrone subscription on the static
			// event, even if OnEnter runs twice without an OnExit in between.
			DroneSelectorInfo.OnFocused -= PreviewDrone;
			DroneSelectorInfo.OnFocused += PreviewDrone;
			base.OnEnter();
			// Same remove-then-add pattern as for OnFocused, so a single click calls SelectDrone
			// once.
			DroneSelectorInfo.OnSelected -= SelectDrone;
			DroneSelectorInfo.OnSelected += SelectDrone;
		}

		/// <summary>
		/// Both static handlers are removed so list items keep no link to a closed panel and stop
		/// driving its preview and selection.
		/// </summary>
		public override void OnExit()
		{
			// 离开 UI 时解除无人机列表项事件，避免重复注册。
			DroneSelectorInfo.OnSelected -= SelectDrone;
			DroneSelectorInfo.OnFocused -= PreviewDrone;
			base.OnExit();
		}

		/// <summary>
		/// 重建列表和详情区域，是面板的主刷新入口。
		/// </summary>
		public void Refresh()
		{
			AutoWirePanelReferences();
			EnsureRuntimeLayout();

			// Without a prefab or a container no list can be built; returning here leaves the
			// previous items and details untouched.
			if (!itemPrefab || !itemParent)
			{
				return;
			}

			// 清空旧列表并缓存新项。
			itemParent.DestroyChildObjects();
			// The cache must hold only the items created below, because UpdateSelectionVisuals
			// walks it later to set highlights.
			items.Clear();

			DroneConfig droneConfig = POBAssets.DroneConfig;
			DroneStableSaveData profile = DroneSelectionManager.LoadProfile();
			// 列表只展示可选择的无人机实例。
			List<DroneInstanceView> droneViews = DroneSelectionManager.GetSelectableDroneViews(droneConfig).ToList();
			// An empty list also leaves no details target, so texts and talent rows are cleared
			// rather than left showing a drone that is no longer listed.
			if (droneViews.Count == 0)
			{
				// 所有实例都被清空时，及时把详情区域恢复为空状态。
				ClearDetailsPanel();
				return;
			}

			DroneSelectedBuild selectedBuild = DroneSelectionManager.ResolveSelectedBuild();
			string selectedDroneId = selectedBuild.IsValid ? selectedBuild.Drone.Id : "";
			// The saved build is matched by base id; for example, with a saved id "A" and views
			// with base ids "B" then "A", the second view is shown; if several views share one
			// base id, the first is shown and all of them are highlighted below.
			selectedViewForDetails = droneViews.FirstOrDefault((DroneInstanceView view) => view.BaseDroneId == selectedDroneId);
			if (!selectedViewForDetails.IsValid)
			{
				// 当前选择不在列表中时默认展示列表第一项。
				selectedViewForDetails = droneViews[0];
				// Resetting selectedDroneId to the fallback view's id makes the first list item
				// the highlighted one as well.
				selectedDroneId = selectedViewForDetails.BaseDroneId;
			}

			foreach (DroneInstanceView droneView in droneViews)
			{
				DroneSelectorInfo item = Instantiate(itemPrefab, itemParent);
				// 确保本地化字体绑定在无人机列表模板节点上。
				LocalizedUIFontManager.ApplyTo(item.gameObject);
				// 解锁规则从配置读取，锁定项点击时会播放锁定提示。
				bool unlocked = droneConfig && droneConfig.IsSystemUnlocked && DroneSelectionManager.IsDroneUnlockedForSelection(droneConfig, droneView.Drone);
				item.Bind(droneView, unlocked, droneView.BaseDroneId == selectedDroneId);
				items.Add(item);
			}

			// Same unlock rule as for the items, but it also requires a valid details target.
			bool selectedUnlocked = droneConfig && selectedViewForDetails.IsValid && droneConfig.IsSystemUnlocked && DroneSelectionManager.IsDroneUnlockedForSelection(droneConfig, selectedViewForDetails.Drone);
			RefreshInfoPanel(selectedViewForDetails, selectedUnlocked);
			RefreshTalents(selectedViewForDetails, profile);
			// Layout is reapplied after the new items and talent rows exist, so the forced rebuild
			// covers them.
			EnsureRuntimeLayout();
		}

		/// <summary>
		/// Previewing changes only selectedViewForDetails and the details area; highlights and the
		/// saved build stay as they were. Because SelectTalent compares against this field, talents
		/// shown for a previewed drone can be chosen without selecting that drone.
		/// </summary>
		private void PreviewDrone(DroneInstanceView view)
		{
			if (!view.IsValid)
			{
				return;
			}

			// 预览只更换详情区域显示对象，不改变当前持久化选择。
			selectedViewForDetails = view;
			DroneConfig droneConfig = POBAssets.DroneConfig;
			DroneStableSaveData profile = DroneSelectionManager.LoadProfile();
			bool unlocked = droneConfig && droneConfig.IsSystemUnlocked && DroneSelectionManager.IsDroneUnlockedForSelection(droneConfig, view.Drone);
			RefreshInfoPanel(view, unlocked);
			RefreshTalents(view, profile);
		}

		/// <summary>
		/// 单击无人机实例时的入口。
		/// 选择失败时播放锁定反馈；成功后刷新运行时无人机并更新列表和详情。
		/// </summary>
		private void SelectDrone(DroneInstanceView view)
		{
			// An invalid view or a rejected TrySelectDrone plays the locked feedback and leaves
			// the highlights and the details as they were.
			if (!view.IsValid || !DroneSelectionManager.TrySelectDrone(view.BaseDroneId))
			{
				EffectManager.Instance.LockDeniedFeedBacks("Locked");
				return;
			}

			// This must be set before UpdateSelectionVisuals, which reads it to redraw the
			// details.
			selectedViewForDetails = view;
			DroneSelectionManager.RefreshRuntimeGrantIfPlayerExists();
			UpdateSelectionVisuals(view.BaseDroneId);
		}

		/// <summary>
		/// Updates highlights on the existing items without rebuilding the list; entries already
		/// destroyed fail the Unity bool check and are skipped.
		/// </summary>
		private void UpdateSelectionVisuals(string selectedDroneId)
		{
			// 更新列表项视觉状态，保证焦点和当前选择一致。
			foreach (DroneSelectorInfo item in items)
			{
				if (item && item.View.IsValid)
				{
					item.SetSelected(item.View.BaseDroneId == selectedDroneId);
				}
			}

			// 刷新详情区域，反映当前选中无人机的天赋状态。
			DroneConfig droneConfig = POBAssets.DroneConfig;
			DroneStableSaveData profile = DroneSelectionManager.LoadProfile();
			bool unlocked = droneConfig && selectedViewForDetails.IsValid && droneConfig.IsSystemUnlocked && DroneSelectionManager.IsDroneUnlockedForSelection(droneConfig, selectedViewForDetails.Drone);
			RefreshInfoPanel(selectedViewForDetails, unlocked);
			RefreshTalents(selectedViewForDetails, profile);
		}

		private void SelectTalent(DroneDataSO drone, DroneTalentTierData tier, DroneTalentDataSO talent)
		{
			// The click is refused unless its drone is the one the details area shows now, so a
			// callback still bound to another drone's row cannot change talents for it.
			if (!drone || tier == null || !talent || !selectedViewForDetails.IsValid || selectedViewForDetails.BaseDroneId != drone.Id)
			{
				EffectManager.Instance.LockDeniedFeedBacks("Locked");
				return;
			}

			// Saving can still refuse the talent, for example when it is locked; the same locked
			// feedback is played and nothing is redrawn.
			if (!DroneSelectionManager.TrySelectTalent(drone.Id, tier.TierId, talent.Id))
			{
				EffectManager.Instance.LockDeniedFeedBacks("Locked");
				return;
			}

			// 选择天赋后重新读取存档并刷新天赋行。
			DroneStableSaveData profile = DroneSelectionManager.LoadProfile();
			// Only the talent rows are redrawn, because choosing a talent does not change the
			// name, state or summary texts.
			RefreshTalents(selectedViewForDetails, profile);
		}

		/// <summary>
		/// 按当前无人机配置重建天赋行。
		/// 模板实例由面板复用，父子预制体结构保持不变。
		/// </summary>
		private void RefreshTalents(DroneInstanceView view, DroneStableSaveData profile)
		{
			AutoWirePanelReferences();

			if (!talentTierParent)
			{
				return;
			}

			DroneDataSO drone = view.Drone;
			// A view with no drone or no tier list hides every reused row; fallback rows left from
			// an earlier call stay.
			if (!drone || drone.TalentTiers == null)
			{
				HideAllTalentTiers();
				MarkTalentLayoutDirty();
				return;
			}

			// With no row prefab, rows are built in code: every child of the container is
			// destroyed and one fallback row is made per non-null tier on each call, with no
			// reuse.
			if (!talentTierPrefab)
			{
				HideAllTalentTiers();
				talentTierParent.DestroyChildObjects();
				foreach (DroneTalentTierData tier in drone.TalentTiers)
				{
					if (tier == null)
					{
						continue;
					}

					string selectedTalentId = ResolveSelectedTalentId(profile, drone, tier);
					CreateFallbackTalentTier(drone, tier, selectedTalentId);
				}

				MarkTalentLayoutDirty();
				return;
			}

			// Counts only non-null tiers so rows stay packed; tiers [T1, null, T2] use instances 0
			// and 1, and any instance from 2 on is hidden below.
			int visibleIndex = 0;
			foreach (DroneTalentTierData tier in drone.TalentTiers)
			{
				if (tier == null)
				{
					continue;
				}

				DroneTalentTierInfo tierInfo = GetOrCreateTalentTier(visibleIndex);
				if (!tierInfo)
				{
					continue;
				}

				string selectedTalentId = ResolveSelectedTalentId(profile, drone, tier);
				// Null entries are dropped from the choices, and a null list becomes empty, so the
				// row shows no options instead of failing.
				List<DroneTalentDataSO> previewChoices = tier.Choices?.Where((DroneTalentDataSO talent) => talent).ToList()
					?? new List<DroneTalentDataSO>();
				tierInfo.gameObject.SetActive(true);
				tierInfo.Bind(drone, tier, selectedTalentId, previewChoices, SelectTalent);
				visibleIndex++;
			}

			// Instances left over from a drone with more tiers are hidden, not destroyed, so a
			// later drone can reuse them.
			for (int i = visibleIndex; i < talentTierInstances.Count; i++)
			{
				if (talentTierInstances[i])
				{
					talentTierInstances[i].gameObject.SetActive(false);
				}
			}

			MarkTalentLayoutDirty();
		}

		/// <summary>
		/// 天赋行是运行时创建或启停的 UI，统一在这里触发布局重建。
		/// </summary>
		private void MarkTalentLayoutDirty()
		{
			// The rebuild is only marked and happens in the next layout pass, unlike the immediate
			// rebuild in EnsureRuntimeLayout.
			if (talentTierParent is RectTransform rect)
			{
				LayoutRebuilder.MarkLayoutForRebuild(rect);
			}
		}

		/// <summary>
		/// Returns the live instance at the index. A slot whose object has been destroyed is
		/// refilled in place, and otherwise the new row is appended. RefreshTalents asks for
		/// indexes in order from 0, so the index is never past Count and Add puts the row at that
		/// index.
		/// </summary>
		private DroneTalentTierInfo GetOrCreateTalentTier(int index)
		{
			if (index < talentTierInstances.Count && talentTierInstances[index])
			{
				return talentTierInstances[index];
			}

			if (talentTierPrefab)
			{
				DroneTalentTierInfo tierInfo = Instantiate(talentTierPrefab, talentTierParent);
				// 确保本地化字体绑定在无人机天赋行模板节点上。
				LocalizedUIFontManager.ApplyTo(tierInfo.gameObject);
				if (index < talentTierInstances.Count)
				{
					talentTierInstances[index] = tierInfo;
				}
				else
				{
					talentTierInstances.Add(tierInfo);
				}

				return tierInfo;
			}

			return null;
		}

		private static string ResolveSelectedTalentId(DroneStableSaveData profile,
			DroneDataSO drone,
			DroneTalentTierData tier)
		{
			// Any missing level returns an empty id, which the rows treat as no talent chosen for
			// this tier.
			if (profile == null || !drone || tier == null || profile.SelectedTalentsByDroneAndTier == null)
			{
				return "";
			}

			// The profile maps drone id to a map of tier id to talent id; for drone "D" and tier
			// "T" the result is the value stored under "D" then "T".
			return profile.SelectedTalentsByDroneAndTier.TryGetValue(drone.Id, out Dictionary<string, string> talentByTier)
				&& talentByTier != null
				&& talentByTier.TryGetValue(tier.TierId, out string talentId)
				? talentId
				: "";
		}

		private void ClearDetailsPanel()
		{
			// 面板被清空时把详情路由显式重置为默认空值，避免上一次内容残留。
			selectedViewForDetails = default;
			if (infoTitleText)
			{
				infoTitleText.text = "";
			}

			if (infoStateText)
			{
				infoStateText.text = "";
			}

			if (infoSummaryText)
			{
				infoSummaryText.text = "";
			}

			if (descriptionText)
			{
				descriptionText.text = "";
			}

			HideAllTalentTiers();
			// Fallback rows are plain children not held in talentTierInstances, so they can only
			// be removed by destroying them; prefab rows are just hidden above for reuse.
			if (talentTierParent && !talentTierPrefab)
			{
				talentTierParent.DestroyChildObjects();
			}
		}

		private void HideAllTalentTiers()
		{
			foreach (DroneTalentTierInfo tierInfo in talentTierInstances)
			{
				if (tierInfo)
				{
					tierInfo.gameObject.SetActive(false);
				}
			}
		}

		/// <summary>
		/// 自动补齐无人机面板对容器、模板和详情文本节点的引用。
		/// 丢失引用时按节点名称继续绑定。
		/// </summary>
		private void AutoWirePanelReferences()
		{
			// After the first call nothing is looked up again, even for references that were not
			// found then.
			if (_panelWired)
			{
				return;
			}

			if (!itemParent)
			{
				itemParent = FindChildRecursive(transform, ItemParentName);
			}

			if (!descriptionText)
			{
				descriptionText = FindChildRecursive(transform, DescriptionTextName)?.GetComponent<TextMeshProUGUI>();
			}

			if (!infoTitleText)
			{
				infoTitleText = FindChildRecursive(transform, InfoTitleName)?.GetComponent<TextMeshProUGUI>();
			}

			if (!infoStateText)
			{
				infoStateText = FindChildRecursive(transform, InfoStateName)?.GetComponent<TextMeshProUGUI>();
			}

			if (!infoSummaryText)
			{
				infoSummaryText = FindChildRecursive(transform, InfoSummaryName)?.GetComponent<TextMeshProUGUI>();
			}

			if (!talentTierPrefab)
			{
				// The template is searched among inactive children too and must match the name
				// exactly; copies made by Instantiate get a "(Clone)" suffix, so they never match.
				talentTierPrefab = GetComponentsInChildren<DroneTalentTierInfo>(true)
					.FirstOrDefault((info) => info && info.name == TalentTierTemplateName);
			}

			if (!talentTierParent)
			{
				talentTierParent = FindChildRecursive(transform, TalentTierParentName);
			}

			// Set even when some lookups fail; the tier container can still be created later by
			// EnsureTalentTierParent.
			_panelWired = true;
		}

		/// <summary>
		/// 补齐无人机面板运行时布局，避免富文本预制体父节点尺寸异常。
		/// </summary>
		private void EnsureRuntimeLayout()
		{
			// MainContent is looked up by name on every call; without it no layout settings are
			// changed.
			if (!(FindChildRecursive(transform, MainContentName) is RectTransform mainContent))
			{
				return;
			}

			if (mainContent.TryGetComponent(out HorizontalLayoutGroup mainLayout))
			{
				// Letting the layout control child sizes without forcing expansion sizes each
				// column from its own preferred size.
				mainLayout.childControlWidth = true;
				mainLayout.childControlHeight = true;
				mainLayout.childForceExpandWidth = false;
				mainLayout.childForceExpandHeight = false;
			}

			// The true argument includes inactive children, so groups that are hidden now get the
			// same settings before they are shown.
			foreach (VerticalLayoutGroup group in mainContent.GetComponentsInChildren<VerticalLayoutGroup>(true))
			{
				group.childControlWidth = true;
				group.childControlHeight = true;
				group.childForceExpandWidth = false;
				group.childForceExpandHeight = false;
			}

			// The container is ensured before the forced rebuild so a newly created one is laid
			// out in the same pass.
			EnsureTalentTierParent(mainContent);
			LayoutRebuilder.ForceRebuildLayoutImmediate(mainContent);
		}

		/// <summary>
		/// 场景没有天赋层级容器时运行时补一个竖向布局容器，避免行模板继续落在主内容根部重叠。
		/// </summary>
		private void EnsureTalentTierParent(RectTransform mainContent)
		{
			if (talentTierParent)
			{
				return;
			}

			Transform existing = FindChildRecursive(transform, TalentTierParentName);
			if (existing)
			{
				talentTierParent = existing;
				return;
			}

			// Outside play mode no object is created, so calls in the editor do not add nodes to
			// the scene or prefab.
			if (!Application.isPlaying)
			{
				return;
			}

			// The new container gets a vertical group with 8-unit spacing, and flexible width and
			// height of 1 so it takes the space left in MainContent.
			GameObject parentObject = new GameObject(TalentTierParentName, typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(LayoutElement));
			parentObject.transform.SetParent(mainContent, false);
			talentTierParent = parentObject.transform;
			VerticalLayoutGroup parentLayout = parentObject.GetComponent<VerticalLayoutGroup>();
			parentLayout.spacing = 8f;
			parentLayout.childControlWidth = true;
			parentLayout.childControlHeight = true;
			parentLayout.childForceExpandWidth = true;
			parentLayout.childForceExpandHeight = false;
			LayoutElement parentElement = parentObject.GetComponent<LayoutElement>();
			parentElement.flexibleWidth = 1f;
			parentElement.flexibleHeight = 1f;
		}

		/// <summary>
		/// 刷新右侧详情区域，展示当前选择无人机的名称、状态和摘要。
		/// </summary>
		private void RefreshInfoPanel(DroneInstanceView view, bool unlocked)
		{
			DroneDataSO drone = view.Drone;
			if (infoTitleText)
			{
				// The title stays empty for an invalid view; the state text below reads Locked in
				// that case, because callers pass unlocked as false.
				infoTitleText.text = view.IsValid ? view.DisplayName : "";
			}

			if (infoStateText)
			{
				infoStateText.text = unlocked ? "Unlocked" : "Locked";
			}

			if (infoSummaryText)
			{
				// The count is shown as at least 1: a TargetCount of 0 or less prints 1, and 3
				// prints 3.
				infoSummaryText.text = drone
					? $"Entity: {drone.EntityName}\nCount: {Mathf.Max(1, drone.TargetCount)}\nBase: {view.BaseDroneId}"
					: "";
			}

			if (descriptionText)
			{
				descriptionText.text = drone ? drone.Description : "";
			}
		}

		/// <summary>
		/// Depth-first search that checks each child's name before descending into it and returns
		/// the first match; a match deep under an earlier child wins over a direct child that comes
		/// later.
		/// </summary>
		private static Transform FindChildRecursive(Transform root, string childName)
		{
			if (!root || string.IsNullOrWhiteSpace(childName))
			{
				return null;
			}

			foreach (Transform child in root)
			{
				if (child.name == childName)
				{
					return child;
				}

				Transform found = FindChildRecursive(child, childName);
				if (found)
				{
					return found;
				}
			}

			return null;
		}

		/// <summary>
		/// 当天赋行预制体引用丢失时，用最小运行时结构兜底展示天赋数据。
		/// 正常工程里会优先使用 TalentTierTemplate 和 OptionTemplate。
		/// </summary>
		private void CreateFallbackTalentTier(DroneDataSO drone,
			DroneTalentTierData tier,
			string selectedTalentId)
		{
			// Each fallback row is a vertical group with 4-unit spacing, named after the tier id,
			// with a header line and then one button per non-null talent.
			GameObject tierObject = new GameObject($"DroneTalentTier_{tier.TierId}", typeof(RectTransform), typeof(VerticalLayoutGroup));
			tierObject.transform.SetParent(talentTierParent, false);
			VerticalLayoutGroup layout = tierObject.GetComponent<VerticalLayoutGroup>();
			layout.spacing = 4f;
			layout.childControlWidth = true;
			layout.childControlHeight = true;
			layout.childForceExpandWidth = true;
			layout.childForceExpandHeight = false;

			// The header shows the tier's display name, or its id when the name is blank.
			TextMeshProUGUI tierText = CreateFallbackText(tierObject.transform, string.IsNullOrWhiteSpace(tier.DisplayName) ? tier.TierId : tier.DisplayName);
			tierText.fontSize = 18f;
			foreach (DroneTalentDataSO talent in tier.Choices ?? Enumerable.Empty<DroneTalentDataSO>())
			{
				if (!talent)
				{
					continue;
				}

				GameObject optionObject = new GameObject($"DroneTalentOption_{talent.Id}", typeof(RectTransform), typeof(Image), typeof(Button));
				optionObject.transform.SetParent(tierObject.transform, false);
				Button button = optionObject.GetComponent<Button>();
				// Locked talents are shown but their buttons cannot be clicked; the listener
				// captures this drone, tier and talent and goes through SelectTalent's checks.
				button.interactable = DroneSelectionManager.IsTalentUnlockedForSelection(POBAssets.DroneConfig, talent);
				button.onClick.AddListener(() => SelectTalent(drone, tier, talent));
				string optionName = DroneTalentDisplayText.BuildName(talent);
				// The saved choice is marked by a "> " prefix, since fallback rows have no
				// selection marker.
				if (talent.Id == selectedTalentId)
				{
					optionName = $"> {optionName}";
				}

				CreateFallbackText(optionObject.transform, optionName);
			}
		}

		private static TextMeshProUGUI CreateFallbackText(Transform parent, string text)
		{
			GameObject textObject = new GameObject("Text", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
			textObject.transform.SetParent(parent, false);
			TextMeshProUGUI textComponent = textObject.GetComponent<TextMeshProUGUI>();
			// 兜底创建的文本也套本地化字体，避免运行时用在其他语言下仍显示英文 SDF 字体。
			LocalizedUIFontManager.ApplyCurrentLanguageFontToText(textComponent);
			textComponent.text = text;
			textComponent.fontSize = 16f;
			// With raycasts off, the text does not catch pointer hits, so on option rows clicks
			// reach the Image that sits on the Button's object.
			textComponent.raycastTarget = false;
			return textComponent;
		}
	}
}
