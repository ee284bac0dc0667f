/*
 * A relic option view: it exposes gameObject, fills itself from a RelicDataSO and a count, toggles
 * replacement and upgrade overlays, and sets its option size.
 */
using UnityEngine;

namespace DALROVO
{
    public interface IRelicSelectorRelicView
    {
        /// <summary>
        /// A MonoBehaviour implementer satisfies this through its inherited gameObject property.
        /// </summary>
        GameObject gameObject { get; }

        void InitRelicOption(RelicDataSO relic, int count);
        void SetReplacementOverlayEnabled(bool enabled);
        void SetUpgradeOverlayEnabled(bool enabled, RelicDataSO upgradeTarget, string priceText, bool canUpgrade, bool affordable);
        void SetSelectorOptionSize(float size);
    }
}
