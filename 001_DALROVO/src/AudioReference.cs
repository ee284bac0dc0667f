/*
 * Resolves which audio clip a MusicInfo or an AudioReference stands for, and loads it through one
 * shared AudioCache. When several clips are listed, one is picked at random and remembered in a
 * static dictionary for that object. A preload and a later load of the same object therefore get
 * the same clip. The PreLoadMusic overloads first clear that remembered pick, drawing again, and
 * then start loading without waiting; LoadMusicAsync reuses whatever pick is cached. For MusicInfo
 * an addressable reference is preferred and a clip name is the fallback, while an AudioReference
 * resolves only through addressable references.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace DALROVO
{
    [System.Serializable]
    public class AudioReference
    {
        private const int DefaultAudioCacheSize = 6;
        private static AudioCache cache;
        /// <summary>
        /// These picks are static, so every caller shares them and they outlive any one scene. An
        /// entry stays until the matching PreLoadMusic removes it or, for the reference caches,
        /// until its runtime key stops being valid. AudioReference keys compare by instance
        /// identity because the class does not override Equals.
        /// </summary>
        private static readonly Dictionary<MusicInfo, string> preloadCache = new();
        private static readonly Dictionary<MusicInfo, AssetReferenceT<AudioClip>> preloadMusicReferenceCache = new();
        private static readonly Dictionary<AudioReference, AssetReferenceT<AudioClip>> preloadReferenceCache = new();
        [field: SerializeField] public string LocalizeKey { get; private set; }
        [field: SerializeField] public AssetReferenceT<AudioClip> AudioClipReference { get; private set; }
        [field: SerializeField] public bool Loop { get; private set; } = true;
        [field: SerializeField] public bool FadeIn { get; private set; } = true;
        [field: SerializeField] public bool RandomAudio { get; private set; }
        [field: SerializeField] public AssetReferenceT<AudioClip>[] AudioClipReferences { get; private set; }
        [field: SerializeField] public bool RandomPitch { get; private set; }
        [field: SerializeField] public float VolumeOffset { get; private set; }

        /// <summary>
        /// Created on first access, so AudioCacheSize is read only once; later changes to it do not
        /// resize the cache.
        /// </summary>
        public static AudioCache Cache => cache ??= new AudioCache(GetAudioCacheSize());

        private static int GetAudioCacheSize()
        {
            var loadAssets = ConfigLoadSingleton<LoadAssets>.Current;
            if (!loadAssets)
            {
                return DefaultAudioCacheSize;
            }

            return loadAssets.AudioCacheSize;
        }

        /// <summary>
        /// Order of choice: an explicit ClipName, then the remembered random pick, then a new
        /// random pick from RandomClipsName, which is cached. Returns null when none exist.
        /// </summary>
        public static string GetFinalClipName(MusicInfo info)
        {
            if (info == null)
            {
                return null;
            }

            if (!string.IsNullOrEmpty(info.ClipName))
            {
                return info.ClipName;
            }

            if (preloadCache.TryGetValue(info, out var cachedClipName))
            {
                return cachedClipName;
            }

            if (info.RandomClipsName is not { Length: > 0 })
            {
                return null;
            }

            // Random.Range with int arguments excludes the upper bound, so three names give index
            // 0, 1 or 2.
            var clipName = info.RandomClipsName[Random.Range(0, info.RandomClipsName.Length)];
            preloadCache[info] = clipName;
            return clipName;
        }

        /// <summary>
        /// Order of choice: a valid ClipReference wins. A non-empty ClipName returns null so
        /// callers take the name path. After that comes a still-valid cached pick, then a fresh
        /// random pick among the valid RandomClipReferences.
        /// </summary>
        public static AssetReferenceT<AudioClip> GetFinalClipReference(MusicInfo info)
        {
            if (info == null)
            {
                return null;
            }

            if (HasValidReference(info.ClipReference))
            {
                return info.ClipReference;
            }

            if (!string.IsNullOrEmpty(info.ClipName))
            {
                return null;
            }

            if (preloadMusicReferenceCache.TryGetValue(info, out var cachedClipReference))
            {
                if (HasValidReference(cachedClipReference))
                {
                    return cachedClipReference;
                }

                // A cached pick whose runtime key is no longer valid is dropped, and a new one is
                // drawn below.
                preloadMusicReferenceCache.Remove(info);
            }

            if (info.RandomClipReferences is not { Length: > 0 })
            {
                return null;
            }

            // Only entries with a valid runtime key are candidates. For [A, invalid, B] the list
            // is [A, B], and each has equal odds.
            var validReferences = new List<AssetReferenceT<AudioClip>>(info.RandomClipReferences.Length);
            for (var i = 0; i < info.RandomClipReferences.Length; i++)
            {
                if (HasValidReference(info.RandomClipReferences[i]))
                {
                    validReferences.Add(info.RandomClipReferences[i]);
                }
            }

            if (validReferences.Count == 0)
            {
                return null;
            }

            var clipReference = validReferences[Random.Range(0, validReferences.Count)];
            preloadMusicReferenceCache[info] = clipReference;
            return clipReference;
        }

        public static AssetReferenceT<AudioClip> GetFinalClipReference(AudioReference info)
        {
            if (info == null)
            {
                return null;
            }

            // Without RandomAudio the single reference is returned as is, even if it is null or
            // invalid; callers check RuntimeKeyIsValid themselves.
            if (!info.RandomAudio)
            {
                return info.AudioClipReference;
            }

            if (preloadReferenceCache.TryGetValue(info, out var cachedReference))
            {
                if (HasValidReference(cachedReference))
                {
                    return cachedReference;
                }

                preloadReferenceCache.Remove(info);
            }

            if (info.AudioClipReferences is not { Length: > 0 })
            {
                return null;
            }

            // Counting first and then walking the array avoids allocating a candidate list. The
            // walk below skips invalid entries, so selectedIndex counts only valid ones.
            var validReferenceCount = 0;
            for (var i = 0; i < info.AudioClipReferences.Length; i++)
            {
                if (HasValidReference(info.AudioClipReferences[i]))
                {
                    validReferenceCount++;
                }
            }

            if (validReferenceCount == 0)
            {
                return null;
            }

            var selectedIndex = Random.Range(0, validReferenceCount);
            for (var i = 0; i < info.AudioClipReferences.Length; i++)
            {
                var reference = info.AudioClipReferences[i];
                if (!HasValidReference(reference))
                {
                    continue;
                }

                // The post-decrement tests before it decrements. For [A, invalid, B, C] with
                // selectedIndex 1, A sees 1 and leaves 0, the invalid slot is skipped, and B sees
                // 0 and is returned.
                if (selectedIndex-- == 0)
                {
                    preloadReferenceCache[info] = reference;
                    return reference;
                }
            }

            return null;
        }

        /// <summary>
        /// Goes through AudioData's route table, so nothing loads when no StartScene/StartRoom
        /// entry with music exists.
        /// </summary>
        public static void PreLoadStartMusic() => PreLoadMusic(LevelType.StartScene, RoomType.StartRoom);

        public static void PreLoadMusic(MusicInfo info)
        {
            if (info == null)
            {
                return;
            }

            // Removing the remembered picks makes each preload draw a new random clip. A following
            // LoadMusicAsync then reuses this pick and finds it already requested in the cache.
            if (info.RandomClipReferences is { Length: > 0 })
            {
                preloadMusicReferenceCache.Remove(info);
            }

            if (info.RandomClipsName is { Length: > 0 })
            {
                preloadCache.Remove(info);
            }

            var clipReference = GetFinalClipReference(info);
            // The reference path is tried first, and the name path runs only when no valid
            // reference resolves. Both loads are started without being awaited.
            if (HasValidReference(clipReference))
            {
                Cache.LoadAsync(clipReference);
                return;
            }

            var clipName = GetFinalClipName(info);
            if (!string.IsNullOrEmpty(clipName))
            {
                Cache.LoadAsync(clipName);
            }
        }

        public void PreLoadMusic()
        {
            if (RandomAudio)
            {
                preloadReferenceCache.Remove(this);
            }

            var clipReference = GetFinalClipReference(this);
            if (clipReference == null || !clipReference.RuntimeKeyIsValid())
            {
                return;
            }

            Cache.LoadAsync(clipReference);
        }

        public static void PreLoadMusic(LevelType level, RoomType roomType)
        {
            if (!ConfigInitSingleton<AudioData>.Current.TryGetMusicInfo(level, roomType, out var info))
            {
                return;
            }

            PreLoadMusic(info);
        }

        /// <summary>
        /// Falls back to loading by clip name when no valid reference resolves or when the
        /// reference load returns null.
        /// </summary>
        public static async Task<AudioClip> LoadMusicAsync(MusicInfo musicInfo)
        {
            if (musicInfo == null)
            {
                return null;
            }

            var clipReference = GetFinalClipReference(musicInfo);
            if (HasValidReference(clipReference))
            {
                var loadedClip = await Cache.LoadAsync(clipReference);
                if (loadedClip != null)
                {
                    return loadedClip;
                }
            }

            return await Cache.LoadAsync(GetFinalClipName(musicInfo));
        }

        public async Task<AudioClip> LoadMusicAsync()
        {
            var clipReference = GetFinalClipReference(this);
            if (clipReference == null || !clipReference.RuntimeKeyIsValid())
            {
                return null;
            }

            return await Cache.LoadAsync(clipReference);
        }

        /// <summary>
        /// True when at least one clip source is usable. It makes no random pick and touches no
        /// cache, so calling it does not change which clip a later load gets.
        /// </summary>
        public static bool CanResolveMusic(MusicInfo info)
        {
            if (info == null)
            {
                return false;
            }

            return HasValidReference(info.ClipReference)
                   || !string.IsNullOrEmpty(info.ClipName)
                   || HasAnyValidReference(info.RandomClipReferences)
                   || HasAnyNonEmptyString(info.RandomClipsName);
        }

        private static bool HasValidReference(AssetReferenceT<AudioClip> reference)
            => reference != null && reference.RuntimeKeyIsValid();

        private static bool HasAnyValidReference(IReadOnlyList<AssetReferenceT<AudioClip>> references)
        {
            if (references is null)
            {
                return false;
            }

            for (var i = 0; i < references.Count; i++)
            {
                if (HasValidReference(references[i]))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool HasAnyNonEmptyString(IReadOnlyList<string> values)
        {
            if (values is null)
            {
                return false;
            }

            for (var i = 0; i < values.Count; i++)
            {
                if (!string.IsNullOrEmpty(values[i]))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
