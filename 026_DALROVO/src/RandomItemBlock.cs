/*
 * When the block is initialised, spawns one item at every position in randomPos. Each item is a
 * prefab picked from randomItems by an index drawn with the block RNG. Every spawn is tagged as
 * coming from a Block pickup source named after this object.
 */
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;

namespace DALROVO {
[MovedFrom(true, null, "POB.Runtime")]
public class RandomItemBlock : BlockBase
{
    [SerializeField] private GameObject[] randomItems;
    [SerializeField] private Vector3[] randomPos;


    public override void InitBlock()
    {
        base.InitBlock();
        GenerateRandomItems();
    }

    private void GenerateRandomItems()
    {
        // If either array is empty, the method logs a warning and spawns nothing; otherwise the
        // number of items equals randomPos.Length, and prefabs may repeat.
        if (randomItems.Length == 0 || randomPos.Length == 0)
        {
            Debug.LogWarning("Random items or positions are not assigned.");
            return;
        }

        foreach (var pos in randomPos)
        {
            int rd = RandomHelper.NextInt(RngUtility.BlockRandomRng, 0, randomItems.Length);
            GameObject item = randomItems[rd];
            // The scope is disposed at the end of each iteration, so the source tag covers exactly
            // the spawn that follows it.
            using var scope = PickupSpawnRegistry.WithSource(PickupSpawnSource.Named(PickupSpawnSourceKind.Block, name));
            AssetsManager.Spawn(item, pos, randomRotation: false);
        }
    }

    protected override void OnDrawGizmosSelected()
    {
        base.OnDrawGizmosSelected();
        Gizmos.color = Color.yellow;
        foreach (var pos in randomPos)
        {
            Gizmos.DrawWireSphere(pos, .5f);
        }
    }
}
}
