using System.Collections.Generic;
using DALROVO.AssetsSystem;
using Sirenix.OdinInspector;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// 在启动时生成预制体的简易脚本
    /// </summary>
    public class POBSpawner : SerializedMonoBehaviour
    {
        [SerializeField] private Dictionary<GameObject, Vector3> prefabs = new();
        [SerializeField] private GameObject prefab;

        private void OnEnable()
        {
            // 生成主预制体
            AssetsManager.Spawn(
                prefab,
                transform.position,
                PoolType.Generic,
                false
            );

            // 生成字典中的预制体
            foreach (var kvp in prefabs)
            {
                AssetsManager.Spawn(
                    kvp.Key,
                    kvp.Value,
                    PoolType.Generic,
                    false
                );
            }
        }

#if UNITY_EDITOR
        private void OnDrawGizmosSelected()
        {
            if (prefabs == null) return;

            foreach (var kvp in prefabs)
            {
                if (kvp.Key == null) continue;

                // 绘制黄色球体表示生成位置
                Gizmos.color = Color.yellow;
                Gizmos.DrawWireSphere(kvp.Value, 0.5f);
            }
        }
#endif
    }
}
