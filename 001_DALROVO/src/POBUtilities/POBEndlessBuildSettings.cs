/*
 * ScriptableObject asset that holds a single serialized flag. Code can only read it, through
 * UseNewSystem, which is true unless the asset overrides it.
 */
using UnityEngine;

namespace DALROVO.POBUtilities
{
    [CreateAssetMenu(fileName = "EndlessBuildSettings", menuName = "POB/Build/EndlessBuildSettings")]
    public sealed class POBEndlessBuildSettings : ScriptableObject
    {
        [Header("Team Default (committed to Plastic)")]
        [Tooltip("团队默认值。CI 以此值为真值同步 Scripting Define。Build 时 Processor 会校验与 POB_ENDLESS_NEW 一致。")]
        [SerializeField] private bool useNewSystem = true;

        public bool UseNewSystem => useNewSystem;
    }
}
