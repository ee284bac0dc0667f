/*
 * Data types for UI loading. A serialized entry maps a panel key to a parent type and an
 * addressable prefab reference. A result struct pairs a loaded prefab with its addressable handle.
 * SocialInfo holds an icon, a link and a label.
 */
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace DALROVO
{
    [Serializable]
    public sealed class PanelPrefabEntry
    {
        [field: SerializeField] public POBPanelKey PanelKey { get; private set; }
        [field: SerializeField] public UIPanelParentType ParentType { get; private set; }
        [field: SerializeField] public AssetReferenceT<GameObject> PrefabReference { get; private set; }
    }

    public readonly struct PanelPrefabLoadResult
    {
        public readonly GameObject Prefab;
        public readonly AsyncOperationHandle<GameObject> Handle;

        public PanelPrefabLoadResult(GameObject prefab, AsyncOperationHandle<GameObject> handle)
        {
            Prefab = prefab;
            Handle = handle;
        }

        /// <summary>
        /// Uses Unity's object-to-bool conversion, so a null or destroyed prefab counts as failure
        /// even when the handle is set.
        /// </summary>
        public bool Succeeded => Prefab;
    }

    [Serializable]
    public struct SocialInfo
    {
        [field: SerializeField] public Sprite Icon { get; private set; }
        [field: SerializeField] public string Link { get; private set; }
        [field: SerializeField] public string LinkName { get; private set; }
    }
}
