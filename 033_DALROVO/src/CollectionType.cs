/*
 * Lists the collection modes with fixed integer values, and pairs one mode with the root object of
 * its sub-panel in a struct the inspector can edit.
 */
using System;
using UnityEngine;

namespace DALROVO
{
    public enum CollectionSelectionType
    {
        WeaponCollection = 0,
        CardCollection = 1,
        AffixCollection = 2,
        NegativeCollection = 3,
        CatBarCollection = 4,
        ForgeCollection = 5,
        RelicCollection = 6
    }

    [Serializable]
    public struct ModePanelBinding
    {
        public CollectionSelectionType Mode;
        [Tooltip("对应的子面板根物体")] public GameObject PanelGO;
    }
}
