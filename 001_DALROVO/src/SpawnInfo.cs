using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace DALROVO
{
    /// <summary>
    /// One entry of a spawn table: what to place and where (Position is an offset from the
    /// spawner, or a world position without one). With IsRandomSpawn the entry only spawns when a
    /// roll is at most SpawnChance. What is placed: a weighted pick from RandomObjects, else a
    /// weighted pick from AddressableRandomObjects, else GameObject, else AddressablePrefab.
    /// </summary>
    [Serializable]
    public class SpawnInfo
    {
        [field: SerializeField] public Vector3 Position { get; set; }
        [field: SerializeField] public bool InitialActive { get; private set; } = true;
        [field: SerializeField] public bool IsRandomSpawn { get; private set; }
        [field: SerializeField, Range(0f, 1f)] public float SpawnChance { get; private set; } = 1f;
        [field: SerializeField] public GameObject GameObject { get; private set; }
        [field: SerializeField] public AssetReferenceT<GameObject> AddressablePrefab { get; private set; }
        [field: SerializeField] public List<ChanceObject> RandomObjects { get; private set; } = new();
        [field: SerializeField] public List<AddressableChanceObject> AddressableRandomObjects { get; private set; } = new();

        /// <summary>
        /// A pick from RandomObjects by their chances; GameObject when that list is empty.
        /// </summary>
        public GameObject GetRandomObject(System.Random rng)
        {
            if (RandomObjects is not { Count: > 0 })
                return GameObject;

            return RandomHelper.SelectRandom(RandomObjects, o => o.Chance, rng).Prefab;
        }

        /// <summary>
        /// A pick by chance from AddressableRandomObjects together with the extra choices; null
        /// when both are empty.
        /// </summary>
        public AddressableChanceObject GetRandomAddressableObject(System.Random rng, IReadOnlyList<AddressableChanceObject> additionalChoices = null)
        {
            var candidates = new List<AddressableChanceObject>();
            if (AddressableRandomObjects != null)
                foreach (var choice in AddressableRandomObjects)
                    if (choice != null) candidates.Add(choice);
            if (additionalChoices != null)
                foreach (var choice in additionalChoices)
                    if (choice != null) candidates.Add(choice);

            return candidates.Count == 0 ? null : RandomHelper.SelectRandom(candidates, o => o.Chance, rng);
        }
    }
}
