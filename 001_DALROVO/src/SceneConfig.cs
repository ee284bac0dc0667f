/*
 * Keeps scene and canvas fade timings, DOTween eases, transition clip names and the teleport
 * effect reference in a config singleton. Transition code asks for a SceneTransitionTimingProfile,
 * which is assembled from the flat timing fields. It also asks ShouldSkipAutoDoor whether a room
 * type should get doors spawned at its exit on entry.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.SceneManagement;
using DG.Tweening;
namespace DALROVO
{
    [CreateAssetMenu(fileName = "SceneConfig", menuName = "POB/ConfigData/SceneConfig")]
    public class SceneConfig : ConfigInitSingleton<SceneConfig>
    {
        [field: SerializeField]
        public float SceneFadeInDuration { get; private set; } = 0.3f;
        [field: SerializeField]
        public float SceneFadeOutDuration { get; private set; } = 1f;
        [field: SerializeField]
        public float CanvasFadeInDuration { get; private set; } = 0.3f;
        [field: SerializeField]
        public float CanvasFadeOutDuration { get; private set; } = 1f;
        [field: SerializeField]
        public float TransitionDuration { get; private set; } = 1f;
        [field: SerializeField]
        public string[] TransitionClipNames { get; private set; }
        [field: SerializeField]
        public AssetReferenceT<GameObject> TeleportEffectReference { get; private set; }
        [field: SerializeField]
        public Ease SceneFadeInEase { get; private set; }
        [field: SerializeField]
        public Ease SceneFadeOutEase { get; private set; }

        [field: SerializeField]
        public Ease CanvasFadeInEase { get; private set; }

        [field: SerializeField]
        public Ease CanvasFadeOutEase { get; private set; }

        /// <summary>
        /// The initializer list applies only to assets with no saved value; once serialized, the
        /// asset's own array replaces it.
        /// </summary>
        [field: SerializeField, Tooltip("Room types that should not auto-spawn blueprint doors at Room.Exit on enter.")]
        public RoomType[] NoAutoDoorRoomTypes { get; private set; } = new RoomType[]
        {
            RoomType.CatBarRoom, RoomType.EndlessRoom, RoomType.EndRoom,
            RoomType.RoomTower, RoomType.ExtractionBase, RoomType.ExtractionRaid,
            RoomType.Battle, RoomType.Challenge
        };

        /// <summary>
        /// This is a linear scan of the array, and a null or empty array means no type is skipped.
        /// With the default list, Battle returns true and Boss returns false.
        /// </summary>
        public bool ShouldSkipAutoDoor(RoomType roomType)
        {
            if (NoAutoDoorRoomTypes == null) return false;
            foreach (var t in NoAutoDoorRoomTypes)
            {
                if (t == roomType) return true;
            }
            return false;
        }

        [field: SerializeField, HideInInspector]
        public SceneTransitionTimingProfile TransitionRoomTransition { get; private set; }

        /// <summary>
        /// Returns the same profile as GetNormalTransitionProfile for any room type.
        /// </summary>
        public SceneTransitionTimingProfile GetTransitionProfile(RoomType targetRoomType)
        {
            return GetNormalTransitionProfile();
        }

        public string[] GetTransitionClipNames(RoomType targetRoomType)
        {
            // Returns the serialized array itself, so a caller that changes its elements changes
            // the config. It is null if the asset never set it.
            return TransitionClipNames;
        }

        public SceneTransitionTimingProfile GetNormalTransitionProfile()
        {
            return BuildLegacyProfile();
        }

        SceneTransitionTimingProfile BuildLegacyProfile()
        {
            // The profile is built fresh on each call from the current field values, with the
            // loading canvas and the teleport effect always switched on.
            return new SceneTransitionTimingProfile
            {
                SceneFadeInDuration = SceneFadeInDuration,
                SceneFadeOutDuration = SceneFadeOutDuration,
                CanvasFadeInDuration = CanvasFadeInDuration,
                CanvasFadeOutDuration = CanvasFadeOutDuration,
                TransitionDuration = TransitionDuration,
                SceneFadeInEase = SceneFadeInEase,
                SceneFadeOutEase = SceneFadeOutEase,
                CanvasFadeInEase = CanvasFadeInEase,
                CanvasFadeOutEase = CanvasFadeOutEase,
                ShowLoadingCanvas = true,
                PlayTeleportEffect = true
            };
        }
    }
}
