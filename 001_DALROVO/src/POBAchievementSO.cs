/*
 * Achievement asset that extends AchievementSO with a release-enabled flag. The flag is edited in
 * the inspector, defaults to true and is read through EnabledInRelease.
 */
using UnityEngine;
using TelnoLio.Achievement;

namespace DALROVO
{
    [CreateAssetMenu(fileName = "POB Achievement", menuName = "POB/Achievement")]
    [ManageableData]
    public sealed class POBAchievementSO : AchievementSO
    {
        [SerializeField]
        [Tooltip("以 POBAchievementCatalog 为准：生成成就资产时按 catalog 覆写本字段；此处手改会被覆盖。")]
        [InspectorName("正式版启用")]
        bool enabledInRelease = true;

        public bool EnabledInRelease => enabledInRelease;
    }
}
