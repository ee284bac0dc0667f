/*
 * Provides collection-screen pieces: a collected/total count pair with formatting and
 * tooltip-offset helpers, a forge collection panel, and a selectable synergy label. The forge
 * panel keeps one shared set of weapon series built from the collected weapon IDs in save data.
 * QueryData, GetCollectionStatus and RefreshDynamicState each rebuild that set before names,
 * icons, counts or descriptions are read from it. Forge entries that are not revealed show a lock
 * sprite and placeholder text.
 */
namespace DALROVO
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Cysharp.Threading.Tasks;
	using DG.Tweening;

	using DALROVO.UI;
	using Sirenix.OdinInspector;
	using UnityEngine;
	using UnityEngine.EventSystems;
	using UnityEngine.Scripting.APIUpdating;
	using UnityEngine.UI;

	/// <summary>
	/// Immutable pair of counts handed out by GetCollectionStatus, with the number revealed first
	/// and the catalog size second.
	/// </summary>
	public readonly struct CollectionStatusInfo
	{
		public CollectionStatusInfo(int collectedCount, int totalCount)
		{
			CollectedCount = collectedCount;
			TotalCount = totalCount;
		}

		public int CollectedCount { get; }
		public int TotalCount { get; }
	}

	public static class CollectionStatusUtility
	{
		public static string FormatCount(int currentCount, int totalCount)
		{
			// The total is floored at zero and the current count is clamped into 0..total, so
			// FormatCount(7, 5) gives "5/5" and FormatCount(3, -2) gives "0/0".
			var safeTotalCount = Mathf.Max(0, totalCount);
			var safeCurrentCount = Mathf.Clamp(currentCount, 0, safeTotalCount);
			return $"{safeCurrentCount}/{safeTotalCount}";
		}

		/// <summary>
		/// Lifts a tooltip above the target's pivot by half its height plus the gap, so a height of
		/// 100 with the default gap gives y = 74. A missing target leaves only the gap.
		/// </summary>
		public static Vector3 UpTooltipOffset(RectTransform target, float gap = 24f)
		{
			var height = target ? target.rect.height : 0f;
			return new Vector3(0f, height * 0.5f + gap, 0f);
		}

		public static Vector3 LeftTooltipOffset(RectTransform target, float gap = 24f)
		{
			var width = target ? target.rect.width : 0f;
			// Mirror of UpTooltipOffset on the x axis: a width of 100 gives x = -74.
			return new Vector3(-(width * 0.5f + gap), 0f, 0f);
		}
	}

	[MovedFrom(true, null, "POB.Runtime")]
	public class ForgeCollectionPanel : BaseCollectionPanel<ForgeCatalogEntry>, ICollectionStatusProvider
	{
		public const string LockedNamePlaceholder = "?";
		public const string LockedDescriptionPlaceholder = "???";

		[SerializeField]
		private Sprite lockSprite;

		[SerializeField]
		private Sprite fallbackIcon;

		/// <summary>
		/// Replaced as a whole by RefreshUnlockedSeries rather than edited. Every reveal check in
		/// this panel reads whatever set was built last.
		/// </summary>
		private HashSet<WeaponSeries> _unlockedSeries = new HashSet<WeaponSeries>();

		protected override IEnumerable<ForgeCatalogEntry> QueryData()
		{
			var weaponEntries = GetAllWeaponEntries();
			RefreshUnlockedSeries(weaponEntries);
			// Orders weapon series by how many catalog weapons belong to each, largest first. The
			// result is passed to the sort helper as the family priority.
			var familyPriority = weaponEntries
				.GroupBy(w => w.WeaponSeries)
				.OrderByDescending(g => g.Count())
				.Select(g => g.Key)
				.ToList();
			return CollectionCatalogDisplayText.SortForgesForCollection(
				WeaponModDataProvider.GetForgeCatalogEntries(),
				familyPriority);
		}

		public CollectionStatusInfo GetCollectionStatus()
		{
			// Null catalog entries are dropped first, so they count toward neither the revealed
			// number nor the total.
			var entries = WeaponModDataProvider.GetForgeCatalogEntries().Where(entry => entry != null).ToList();
			// Rebuilt here so the status follows current save data even when the panel has not
			// queried its items.
			RefreshUnlockedSeries(GetAllWeaponEntries());
			return new CollectionStatusInfo(
				entries.Count(entry => IsRevealedInCollection(entry, _unlockedSeries)),
				entries.Count);
		}

		protected override void RefreshDynamicState()
		{
			RefreshUnlockedSeries(GetAllWeaponEntries());
		}

		protected override string LocalizeName(ForgeCatalogEntry data)
		{
			return GetCollectionName(data, _unlockedSeries);
		}

		protected override void OnItemSelected(RectTransform elementRect, ForgeCatalogEntry data)
		{
			// The description is passed as a callback, so it is worked out from _unlockedSeries
			// when the tooltip asks for it, not when the item is selected.
			DescriptionText.ShowRefreshable(elementRect, () => GetCollectionDescription(data, _unlockedSeries), 400f, 24f);
		}

		protected override void OnItemDeselected(ForgeCatalogEntry data)
		{
			DescriptionText.HideSelection();
		}

		protected override void AfterItemCreated(GameObject go, ForgeCatalogEntry data, TMPro.TextMeshProUGUI nameLabel)
		{
			ApplyItemVisual(go, data);
		}

		protected override void RefreshItemVisual(GameObject go, ForgeCatalogEntry data, TMPro.TextMeshProUGUI nameLabel)
		{
			ApplyItemVisual(go, data);
		}

		private void ApplyItemVisual(GameObject go, ForgeCatalogEntry data)
		{
			if (!go || data == null)
			{
				return;
			}

			var isRevealed = CollectionCatalogDisplayText.IsForgeRevealedInCollection(data, _unlockedSeries);
			var icon = FindEntryImage(go, "Icon");
			if (icon)
			{
				// Unrevealed entries always get lockSprite. The Image is disabled when the chosen
				// sprite is null, so it doesn't draw a blank rectangle.
				var sprite = isRevealed ? GetRevealedIcon(data) : lockSprite;
				icon.sprite = sprite;
				icon.enabled = sprite != null;
				icon.preserveAspect = true;
			}
		}

		private Sprite GetRevealedIcon(ForgeCatalogEntry data)
		{
			if (data == null)
			{
				return fallbackIcon;
			}

			// Only cached sprites are used synchronously, checking the forge icon address before
			// the weapon fallback address. On a miss, a load starts for whichever address exists
			// and fallbackIcon is shown meanwhile.
			if (CollectionIconProvider.TryGetCachedIcon(data.IconAddress, out var iconSprite))
			{
				return iconSprite;
			}

			if (CollectionIconProvider.TryGetCachedIcon(data.FallbackWeaponIconAddress, out var fallbackWeaponIcon))
			{
				return fallbackWeaponIcon;
			}

			var iconAddress = data.HasIconAddress
				? data.IconAddress
				: data.FallbackWeaponIconAddress;
			if (!string.IsNullOrWhiteSpace(iconAddress))
			{
				LoadForgeIconAsync(iconAddress).Forget();
			}

			return fallbackIcon;
		}

		private async UniTaskVoid LoadForgeIconAsync(string iconAddress)
		{
			var sprite = await CollectionIconProvider.LoadIconAsync(iconAddress);
			// After the await the panel may have been destroyed or disabled, and the load may have
			// produced nothing. In those cases no refresh is attempted.
			if (!this || !isActiveAndEnabled || !sprite)
			{
				return;
			}

			RefreshNames();
		}

		private static List<WeaponCatalogEntry> GetAllWeaponEntries()
		{
			return WeaponDataProvider.GetCatalogEntries()
				.Where(entry => entry != null)
				.ToList();
		}

		private void RefreshUnlockedSeries(IEnumerable<WeaponCatalogEntry> allWeapons)
		{
			// A null sequence yields an empty set, which leaves every forge unrevealed by series.
			_unlockedSeries = (allWeapons ?? Enumerable.Empty<WeaponCatalogEntry>())
				.Where(IsCollectedForCollection)
				.Select(w => w.WeaponSeries)
				.ToHashSet();
		}

		private static bool IsCollectedForCollection(WeaponCatalogEntry entry)
		{
			// A missing collected-ID list in save data counts every weapon as not collected.
			return entry != null && SaveUtilities.CollectedWeaponIDs != null && SaveUtilities.CollectedWeaponIDs.Contains(entry.ID);
		}

		public static string GetCollectionName(ForgeCatalogEntry data, ISet<WeaponSeries> unlockedSeries)
		{
			if (!CollectionCatalogDisplayText.IsForgeRevealedInCollection(data, unlockedSeries))
			{
				return LockedNamePlaceholder;
			}

			return CollectionCatalogDisplayText.GetForgeName(data);
		}

		public static string GetCollectionName(DALROVO.ItemData.WeaponForgeDataSO data, ISet<WeaponSeries> unlockedSeries)
		{
			// The asset is converted to a temporary entry. A null or destroyed asset becomes a
			// null entry and goes through the same reveal check.
			return GetCollectionName(CreateTransientForgeEntry(data), unlockedSeries);
		}

		public static string GetCollectionDescription(
			ForgeCatalogEntry data,
			ISet<WeaponSeries> unlockedSeries,
			Func<ForgeCatalogEntry, string> descriptionResolver = null)
		{
			if (!CollectionCatalogDisplayText.IsForgeRevealedInCollection(data, unlockedSeries))
			{
				return LockedDescriptionPlaceholder;
			}

			var description = descriptionResolver != null
				? descriptionResolver(data)
				: CollectionCatalogDisplayText.GetForgeText(data, true);
			// A revealed entry with an empty description falls back to its ID.
			return string.IsNullOrEmpty(description) ? data?.ID : description;
		}

		public static string GetCollectionDescription(
			DALROVO.ItemData.WeaponForgeDataSO data,
			ISet<WeaponSeries> unlockedSeries,
			Func<DALROVO.ItemData.WeaponForgeDataSO, string> descriptionResolver = null)
		{
			var entry = CreateTransientForgeEntry(data);
			return descriptionResolver == null
				? GetCollectionDescription(entry, unlockedSeries)
				: GetCollectionDescription(entry, unlockedSeries, _ => descriptionResolver(data));
		}

		private static bool IsRevealedInCollection(ForgeCatalogEntry entry, ISet<WeaponSeries> unlockedSeries)
		{
			return CollectionCatalogDisplayText.IsForgeRevealedInCollection(entry, unlockedSeries);
		}

		private static ForgeCatalogEntry CreateTransientForgeEntry(DALROVO.ItemData.WeaponForgeDataSO data)
		{
			if (!data)
			{
				return null;
			}

			// Only the values copied from the asset are filled in. The last three arguments are
			// two empty strings and null.
			return new ForgeCatalogEntry(
				data.ID,
				data.Rarity,
				data.ApplicableWeaponIds,
				DALROVO.ItemData.WeaponForgeDataSO.GetApplicableSeries(data),
				DALROVO.ItemData.WeaponForgeDataSO.GetPrimarySeries(data),
				data.NegativeTypes,
				DALROVO.ItemData.CatalogStatModifierEntry.FromDictionary(data.StatModifiers),
				string.Empty,
				string.Empty,
				null);
		}
	}

	[MovedFrom(true, null, "POB.Runtime")]
	public class InventorySynergyElement : SerializedMonoBehaviour, ISelectHandler, IDeselectHandler
	{
		[SerializeField]
		private TMPro.TextMeshProUGUI text;

		[SerializeField]
		private Image image;

		private List<CardSynergyDataSO> _steps;
		private ItemSeries currentSeries;

		private CardConfig cardConfig => ConfigInitSingleton<CardConfig>.Current;

		/// <summary>
		/// Must run before UpdateSynergyName or OnSelect, both of which read currentSeries.
		/// </summary>
		public void Init(ItemSeries series)
		{
			currentSeries = series;
			image.color = ConfigInitSingleton<TextConfig>.Current.GetSeriesColor(series);
		}

		public void UpdateUI(string currentValue)
		{
			// Null input shows as empty text instead of leaving the previous value.
			text.text = currentValue ?? "";
		}

		public void UpdateSynergyName()
		{
			text.SetText(DALROVO.POBUtilities.LocalizationUtilities.GetSynergyName(currentSeries), true);
		}

		public void OnSelect(BaseEventData eventData)
		{
			DescriptionText.NotifyTouchPointer((RectTransform)transform, eventData);
			// The text is built inside a callback, so it follows the series set by the latest Init
			// call. The width and gap match the values the forge panel passes.
			DescriptionText.ShowRefreshable(
				(RectTransform)transform,
				() => DALROVO.POBUtilities.LocalizationUtilities.GetSynergyText(currentSeries, false),
				400f,
				24f);
		}

		public void OnDeselect(BaseEventData eventData)
		{
			// Deselecting clears the shared description, the same way the forge panel does on item
			// deselection.
			DescriptionText.HideSelection();
		}
	}
}
