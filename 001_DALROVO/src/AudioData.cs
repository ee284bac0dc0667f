/*
 * Holds the game's audio settings as a config asset and maps a level and room pair to the music
 * that plays there. Music routes are stored as a serialized list and turned on first use into a
 * dictionary keyed by a small value struct, so later queries are hashed lookups rather than list
 * scans. An Inspector edit drops that dictionary so the next query rebuilds it from the current
 * list. On initialization it asks AudioReference to start loading the start-scene music.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using MoreMountains.Tools;
using Sirenix.OdinInspector;
using UnityEngine;

namespace DALROVO
{
    [CreateAssetMenu(fileName = "AudioData", menuName = "POB/ConfigData/AudioData")]
    public class AudioData : ConfigInitSingleton<AudioData>
    {
        /// <summary>
        /// Composite key for the route dictionary. Equality compares both enums, and the hash
        /// multiplies the level by 397 before the XOR. Level 2 with room 3 gives 794 ^ 3 = 793,
        /// while level 3 with room 2 gives 1191 ^ 2 = 1189, so swapped pairs land in different
        /// buckets.
        /// </summary>
        private readonly struct MusicRouteKey : IEquatable<MusicRouteKey>
        {
            private readonly LevelType level;
            private readonly RoomType roomType;

            public MusicRouteKey(LevelType level, RoomType roomType)
            {
                this.level = level;
                this.roomType = roomType;
            }

            public bool Equals(MusicRouteKey other) => level == other.level && roomType == other.roomType;

            public override bool Equals(object obj) => obj is MusicRouteKey other && Equals(other);

            public override int GetHashCode() => ((int)level * 397) ^ (int)roomType;
        }

        private string UI;

        [field: SerializeField] public AudioInfo[] TypeWritterAudio { get; private set; }
        [field: SerializeField] public AudioInfo ButtonHoverAudio { get; private set; }
        [field: SerializeField] public AudioInfo ButtonClickAudio { get; private set; }
        [field: SerializeField] public AudioInfo WeaponUpgrade { get; private set; }
        [field: SerializeField] public AudioInfo SpecialAffixes { get; private set; }
        [field: SerializeField] public Dictionary<ItemRarity, AudioInfo> RarityAudio { get; private set; } = new();
        [field: SerializeField] [field: Min(0f)] public float SfxMergeDuration { get; private set; } = 0.05f;

        [field: SerializeField]
        [field: Min(2)]
        public int SfxAggregationMaxHitCount { get; private set; } = 20;

        [field: SerializeField]
        [field: Min(0.1f)]
        public float SfxAggregationCurvePower { get; private set; } = 1.5f;

        [field: SerializeField]
        [field: Range(0f, 1f)]
        public float SfxAggregationBaseVolumeMultiplier { get; private set; } = 1f;

        [field: SerializeField]
        [field: Range(0f, 1f)]
        public float SfxAggregationMaxVolumeMultiplier { get; private set; } = 1f;

        [field: SerializeField]
        [field: Range(0.01f, 1f)]
        public float SfxAggregationMinPitchMultiplier { get; private set; } = 0.78f;

        [field: SerializeField] public float MIN_PITCH { get; private set; } = 0.9f;
        [field: SerializeField] public float MAX_PITCH { get; private set; } = 1.1f;
        [field: SerializeField] public float LowPassValue { get; private set; } = 2000;
        [field: SerializeField] public float MusicRestartPitchValue { get; private set; } = 0.6f;
        [field: SerializeField] public float FadeInDuration { get; private set; }
        [field: SerializeField] public float FadeOutDuration { get; private set; }
        [field: SerializeField] public MMTweenType FadeInTweenType { get; private set; }
        [field: SerializeField] public MMTweenType FadeOutTweenType { get; private set; }
        [field: SerializeField] public List<MusicNameEntry> MusicNames { get; private set; } = new();
        [field: SerializeField] public List<MusicInfo> MusicPlayerList { get; private set; } = new();
        /// <summary>
        /// Null means the dictionary has not been built yet. An empty dictionary means it was built
        /// and found no usable entries.
        /// </summary>
        private Dictionary<MusicRouteKey, MusicInfo> musicNameLookup;

        /// <summary>
        /// The base initialization runs first. The preload then reads this asset back through
        /// ConfigInitSingleton&lt;AudioData&gt;.Current to find the StartScene/StartRoom route.
        /// </summary>
        public override void InitializeCurrent()
        {
            base.InitializeCurrent();
            AudioReference.PreLoadStartMusic();
        }

        /// <summary>
        /// On a miss TryGetValue leaves the out value at its default, so an unmapped rarity returns
        /// default(AudioInfo).
        /// </summary>
        public AudioInfo GetRarityAudio(ItemRarity rarity)
        {
            RarityAudio.TryGetValue(rarity, out var rarityAudioInfo);
            return rarityAudioInfo;
        }

        public bool TryGetMusicInfo(LevelType level, RoomType roomType, out MusicInfo info)
        {
            EnsureMusicNameLookup();
            return musicNameLookup.TryGetValue(new MusicRouteKey(level, roomType), out info);
        }

        private void EnsureMusicNameLookup()
        {
            if (musicNameLookup != null)
            {
                return;
            }

            // The dictionary is assigned before the null check, so a missing MusicNames list still
            // counts as built and is not rescanned on every query.
            musicNameLookup = new Dictionary<MusicRouteKey, MusicInfo>();
            if (MusicNames == null)
            {
                return;
            }

            foreach (var entry in MusicNames)
            {
                // Null entries and entries without music are skipped, so a later entry with the
                // same level and room can still supply the route.
                if (entry?.Music == null)
                {
                    continue;
                }

                var key = new MusicRouteKey(entry.Level, entry.RoomType);
                // For duplicate level and room pairs the first entry in list order wins; later
                // ones are ignored instead of making Add throw.
                if (!musicNameLookup.ContainsKey(key))
                {
                    musicNameLookup.Add(key, entry.Music);
                }
            }
        }

        /// <summary>
        /// Unity calls this when the asset changes in the Editor. Clearing the cache makes the next
        /// TryGetMusicInfo rebuild from the edited list.
        /// </summary>
        private void OnValidate()
        {
            musicNameLookup = null;
        }
    }
}
