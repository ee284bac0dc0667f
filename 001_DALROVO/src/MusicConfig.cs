/*
 * MusicInfo describes one music entry: a localize key, a volume offset, a single addressable clip
 * and an array of random clips, each with matching name fields, plus loop and fade-in flags.
 * MusicNameEntry ties a MusicInfo to a level and room type.
 */
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace DALROVO
{
    [Serializable]
    public class MusicInfo
    {
        [field: SerializeField] public string LocalizeKey { get; private set; }
        /// <summary>
        /// VolumeOffset is a public field, while the other members have private setters.
        /// </summary>
        public float VolumeOffset = 0f;
        [field: SerializeField] public UnityEngine.AddressableAssets.AssetReferenceT<UnityEngine.AudioClip> ClipReference { get; private set; }
        [field: SerializeField] public UnityEngine.AddressableAssets.AssetReferenceT<UnityEngine.AudioClip>[] RandomClipReferences { get; private set; }
        [field: SerializeField] public string ClipName { get; private set; }
        [field: SerializeField] public string[] RandomClipsName { get; private set; }
        [field: SerializeField] public bool Loop { get; private set; } = false;
        [field: SerializeField] public bool FadeIn { get; private set; } = false;

        /// <summary>
        /// Outside code can replace a clip reference only through this method or the array setter
        /// below. Both assign as given and leave ClipName and RandomClipsName untouched, so names
        /// and references can differ afterwards.
        /// </summary>
        public void SetClipReferenceForMigration(AssetReferenceT<AudioClip> reference)
        {
            ClipReference = reference;
        }

        public void SetRandomClipReferencesForMigration(AssetReferenceT<AudioClip>[] references)
        {
            RandomClipReferences = references;
        }
    }

    [Serializable]
    public sealed class MusicNameEntry
    {
        [field: SerializeField] public LevelType Level { get; private set; }
        [field: SerializeField] public RoomType RoomType { get; private set; }
        [field: SerializeField] public MusicInfo Music { get; private set; }

        /// <summary>
        /// Stores the arguments as they are, with no null check on music.
        /// </summary>
        public MusicNameEntry(LevelType level, RoomType roomType, MusicInfo music)
        {
            Level = level;
            RoomType = roomType;
            Music = music;
        }
    }
}
