/*
 * Stores a catalog asset holding a serialized list of release candidates, each describing one
 * class, card or weapon entry. The catalog only hands out its list. Each candidate derives its
 * TargetKey and ContentId from Kind, so only the data fields of the section that matches Kind
 * affect those keys. Candidates also carry card placement flags, a weapon pickup flag and their
 * own history list.
 */
using System;
using System.Collections.Generic;
using DALROVO.Weapons;
using Sirenix.OdinInspector;
using UnityEngine;

namespace DALROVO
{
    [CreateAssetMenu(menuName = "POB/Content Release Catalog", fileName = "ContentReleaseCatalog")]
    public sealed class ContentReleaseCatalogSO : ScriptableObject
    {
        [SerializeField] private List<ContentReleaseCandidate> candidates = new();

        public List<ContentReleaseCandidate> Candidates => candidates;
    }

    [Serializable]
    public sealed class ContentReleaseCandidate
    {
        [Tooltip("团队内唯一的版本标识，例如 Class2-I-v3。")]
        public string VersionId;
        public ContentReleaseKind Kind;
        public bool IsActive;
        public string LastPublishedAtUtc;
        [TextArea] public string Notes;

        [Header("职业")]
        public PlayerClassType ClassType;
        public ClassTier ClassTier;
        public ClassData ClassData;
        [Tooltip("职业试玩复用 pob-change-class 的 EditorPreview Profile ID。")]
        public string ClassPreviewProfileId;

        [Header("卡牌")]
        public CardDataSO CardData;

        [Header("武器")]
        public WeaponDataSO WeaponData;

        /// <summary>
        /// Prefixes the key with the kind. A card or weapon with no asset, or with a blank or
        /// whitespace ID, yields an empty string rather than a bare prefix. For example, a card
        /// whose ID is "Fireball" gives "card:Fireball".
        /// </summary>
        public string TargetKey => this.Kind switch
        {
            ContentReleaseKind.Class => "class:" + ClassType.ToString(),
            ContentReleaseKind.Card => string.IsNullOrWhiteSpace(CardData?.ID) ? string.Empty : "card:" + CardData.ID,
            ContentReleaseKind.Weapon => string.IsNullOrWhiteSpace(WeaponData?.ID) ? string.Empty : "weapon:" + WeaponData.ID,
            _ => string.Empty,
        };

        /// <summary>
        /// Unlike TargetKey, a class joins its type and tier with a space, and card or weapon IDs
        /// come back unprefixed. A whitespace-only ID is returned as it is here.
        /// </summary>
        public string ContentId => this.Kind switch
        {
            ContentReleaseKind.Class => $"{ClassType} {this.ClassTier}",
            ContentReleaseKind.Card => CardData?.ID ?? string.Empty,
            ContentReleaseKind.Weapon => WeaponData?.ID ?? string.Empty,
            _ => string.Empty,
        };

        /// <summary>
        /// Combines both flags with a bitwise OR, so a new candidate starts in both card placements
        /// until it is edited.
        /// </summary>
        public ContentReleaseCardPlacement CardPlacement =
            ContentReleaseCardPlacement.Selectable | ContentReleaseCardPlacement.AllCards;

        public bool WeaponPickupCandidate = true;

        [SerializeField] private List<ContentReleaseHistoryRecord> history = new();

        public List<ContentReleaseHistoryRecord> History => history;
    }
}
