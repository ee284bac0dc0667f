/*
 * Spawns a presentation prefab when the ability is added, parents it under a named socket on the
 * target Core's Root or under the Root itself, and returns it to the pool when the ability is
 * removed. A single attachedObject field tracks the instance. Because of it, OnAdd does nothing
 * while an instance is still alive, and OnRemove releases that instance only.
 */
using DALROVO.CoreSystem;
using DALROVO.AssetsSystem;
using UnityEngine;
using JetBrains.Annotations;

namespace DALROVO.AbilitySystem.EffectComponents
{
    /// <summary>
    /// 把一个表现预制体挂到目标 Core 的指定节点上，Ability 卸载时自动释放。
    /// </summary>
    [System.Serializable]
    [AbilityComponentDoc(AbilityComponentDocCategory.Text, "挂载表现物",
        "在 Ability 安装时把一个表现预制体挂到目标 Core 的指定节点上，卸载时自动清理。",
        "适合给无人机 Mod、Buff 或装备能力添加可见零件，例如额外枪体、光环核心或装饰组件。该组件只负责持久表现物的装卸，不负责攻击、瞄准或伤害；实际玩法仍应由其他 TCE 组件实现。安装期没有 Trigger Target，因此默认 Target 为 Self。")]
    [UnityEngine.Scripting.APIUpdating.MovedFromAttribute(true, null, "DALROVO.Runtime")]
    public class AttachObjectEffectData : EffectComponentData<AttachObjectEffect>
    {
        /// <summary>
        /// Self is the default because the effect aims at its own Core unless the saved data says
        /// otherwise.
        /// </summary>
        public AttachObjectEffectData()
        {
            Target = BaseTargetMode.Self;
        }

        [field: SerializeField, Tooltip("要挂到目标 Core 上的表现物预制体。")]
        public GameObject Prefab { get; private set; }

        /// <summary>
        /// A name that is empty or only whitespace skips the search, and the Root is used directly.
        /// </summary>
        [field: SerializeField, Tooltip("在目标 Root 下递归查找的子节点名。为空时直接使用 Root。")]
        public string SocketName { get; private set; } = "";

        [field: SerializeField, Tooltip("关闭后，如果 SocketName 找不到，该效果会跳过并输出 warning。")]
        public bool FallbackToRoot { get; private set; } = true;

        [field: SerializeField]
        public Vector3 LocalPosition { get; private set; } = Vector3.zero;

        [field: SerializeField]
        public Vector3 LocalEulerAngles { get; private set; } = Vector3.zero;

        [field: SerializeField]
        public Vector3 LocalScale { get; private set; } = Vector3.one;
    }

    [UnityEngine.Scripting.APIUpdating.MovedFromAttribute(true, null, "DALROVO.Runtime")]
    public class AttachObjectEffect : EffectComponent<AttachObjectEffectData>
    {
        private GameObject attachedObject;

        public override void OnAdd()
        {
            // This guard keeps a repeated OnAdd from spawning a second copy while the first one
            // still exists.
            if (attachedObject || !(bool)data.Prefab)
            {
                return;
            }

            var installTarget = ResolveInstallTarget();
            // The Root must exist, because the warnings below and the socket search use it.
            if (!installTarget || !(bool)installTarget.Root)
            {
                Debug.LogWarning($"[AttachObjectEffect] skipped: target core/root missing for {abilityDataSo?.name}.");
                return;
            }

            var socket = ResolveSocket(installTarget);
            if (!socket)
            {
                Debug.LogWarning($"[AttachObjectEffect] skipped: socket '{data.SocketName}' missing on {installTarget.Root.name}.");
                return;
            }

            attachedObject = AssetsManager.Spawn<GameObject>(data.Prefab, socket);
            if (!attachedObject)
            {
                Debug.LogWarning($"[AttachObjectEffect] spawn failed: prefab={data.Prefab.name}, target={installTarget.Root.name}.");
                return;
            }

            var attachedTransform = attachedObject.transform;
            // The object is parented again with worldPositionStays set to false, so the values
            // below are local to the socket regardless of how Spawn placed it.
            attachedTransform.SetParent(socket, false);
            attachedTransform.localPosition = data.LocalPosition;
            attachedTransform.localRotation = Quaternion.Euler(data.LocalEulerAngles);
            attachedTransform.localScale = data.LocalScale;
        }

        public override void OnRemove()
        {
            // Unity's null check also catches an object that was destroyed elsewhere, and the
            // field is then reset to a true null so the next OnAdd can spawn again.
            if (!attachedObject)
            {
                attachedObject = null;
                return;
            }

            AssetsManager.ReturnObjectToPool(attachedObject, true, true);
            attachedObject = null;
        }

        private Core ResolveInstallTarget()
        {
            // Only Trigger mode changes the install Core. Self, None and any other value all use
            // the ability's own core, because no trigger target exists at install time.
            return data.Target switch
            {
                BaseTargetMode.Self => core,
                BaseTargetMode.Trigger => ResolveInstallSource(),
                BaseTargetMode.None => core,
                _ => core
            };
        }

        private Core ResolveInstallSource()
        {
            // The candidates are tried in order: the resolved source, then spawnSource if it is a
            // Core, then owner if it is a Core. If none of them gives a Core, OnAdd logs a warning
            // and skips.
            return ResolveSource() ?? spawnSource as Core ?? owner as Core;
        }

        private Transform ResolveSocket(Core targetCore)
        {
            var rootTransform = targetCore.Root ? targetCore.Root.transform : targetCore.transform;
            if (!rootTransform)
            {
                return null;
            }

            // If the socket is not found and FallbackToRoot is off, this returns null, and OnAdd
            // warns and attaches nothing.
            if (!string.IsNullOrWhiteSpace(data.SocketName))
            {
                var found = FindChildRecursive(rootTransform, data.SocketName);
                if (found)
                {
                    return found;
                }
            }

            return data.FallbackToRoot ? rootTransform : null;
        }

        /// <summary>
        /// The search is depth-first and checks the root itself first, so when several nodes share
        /// the name, the first one in hierarchy order wins.
        /// </summary>
        private static Transform FindChildRecursive(Transform root, string childName)
        {
            if (!root || string.IsNullOrWhiteSpace(childName))
            {
                return null;
            }

            if (root.name == childName)
            {
                return root;
            }

            for (var i = 0; i < root.childCount; i++)
            {
                var found = FindChildRecursive(root.GetChild(i), childName);
                if (found)
                {
                    return found;
                }
            }

            return null;
        }
    }
}
