/*
 * Holds settings for one season as an asset: an active flag, the season number and display name,
 * several revision counters and an expected content revision string. Outside code can read these
 * values but not set them.
 */
using Sirenix.OdinInspector;
using UnityEngine;

namespace DALROVO
{
    [CreateAssetMenu(fileName = "SeasonConfig", menuName = "POB/Config/SeasonConfig")]
    public class SeasonConfig : SerializedScriptableObject
    {
        [field: SerializeField] public bool IsActive { get; private set; }
        [field: SerializeField] public int SeasonNumber { get; private set; } = 1;
        [field: SerializeField] public string DisplayName { get; private set; } = "S1";
        [field: SerializeField] public int SpeedRunBoardRevision { get; private set; } = 2;
        [field: SerializeField] public int EndlessBoardRevision { get; private set; } = 2;
        [field: SerializeField] public int ProfileVersion { get; private set; } = 2;

        [field: SerializeField] public string ExpectedContentRevision { get; private set; } = string.Empty;
    }
}
