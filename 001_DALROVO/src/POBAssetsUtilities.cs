/*
 * Spawns the game's short-lived presentation and pooled objects: damage and popup text through
 * DamageNumbersPro, entity after-images, item pickups described by SpawnInfo, projectiles with
 * their aim and rotation worked out, and feedback bundles of particle, sound and screen shake.
 * Spawned effects then get a VFX intensity and a time domain, and items can be looked up by id
 * across several registries. SpawnInfo entries can be spawned synchronously from local prefabs or
 * asynchronously, where Addressable prefabs load once through a shared cache keyed by asset GUID,
 * and each spawn runs inside a PickupSpawnRegistry source scope. Static state is shared by every
 * caller: a set of suppression tokens that blocks after-images while any lease is open, one reused
 * damage-colour key, and the prefab cache.
 */
using UnityEngine;
using System.Collections.Generic;
using DamageNumbersPro;
using TelnoLio.Feedback;
using LeTai.TrueShadow;
using MoreMountains.Feedbacks;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using Cysharp.Threading.Tasks;
using System;
using System.Threading;
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using DALROVO.ItemData;
using DALROVO.Item;
using DALROVO.Projectiles;
using DALROVO.ModifierSystem;
using DALROVO.Weapons;
using DALROVO.Utilities;
using Random = UnityEngine.Random;
using Object = UnityEngine.Object;

namespace DALROVO
{
    /// <summary>
    /// Every member is static and the fields below are process-wide, so all callers share one
    /// suppression set, one colour key and one prefab cache.
    /// </summary>
    public static class POBAssetsUtilities
    {
        /// <summary>
        /// Property ids are resolved once. TryGetRendererVFXColorProperty checks _Color first and
        /// uses _TintColor only when a material lacks _Color.
        /// </summary>
        private static readonly int ColorPropertyId = Shader.PropertyToID("_Color");
        private static readonly int TintColorPropertyId = Shader.PropertyToID("_TintColor");
        /// <summary>
        /// Holds loaded Addressable prefab handles keyed by AssetGUID and lives as long as this
        /// static class does. Both the sync-free async spawn path and ResolveSpawnInfoPrefabAsync's
        /// default loader go through it.
        /// </summary>
        private static readonly RefreshPickupPrefabCache refreshPickupPrefabCache = new RefreshPickupPrefabCache();
        /// <summary>
        /// Each open suppression lease adds one unique object here. Suppression is active while the
        /// set holds at least one token.
        /// </summary>
        private static readonly HashSet<object> transientEntityPresentationSuppressors = new HashSet<object>();
        /// <summary>
        /// Reused for every colour lookup. SetData overwrites both fields right before each
        /// TryGetValue, so no value carries over from an earlier call.
        /// </summary>
        private static DamageColorKey damageColorKey;
        /// <summary>
        /// Both properties read the current config on every access rather than caching it, so a
        /// config swap takes effect on the next spawn.
        /// </summary>
        private static POBPrefabConfig prefabConfig => POBAssets.PrefabConfig;
        private static EffectsConfig effectsConfig => EffectsConfig.Current;

        /// <summary>
        /// Fires with true only when the first lease opens and with false only when the last one
        /// closes, not once per lease.
        /// </summary>
        public static event Action<bool> TransientEntityPresentationSuppressionChanged;

        public static bool IsTransientEntityPresentationSuppressed => transientEntityPresentationSuppressors.Count > 0;

        /// <summary>
        /// Suppression is reference-counted by tokens. Two nested calls raise true once, and
        /// closing them in either order raises false only when the second one closes. Every call
        /// clears existing after-images, even when suppression was already on.
        /// </summary>
        public static IDisposable SuppressTransientEntityPresentation()
        {
            // A fresh object compares by reference, so each lease owns a distinct entry in the
            // HashSet even when calls overlap.
            var token = new object();
            var wasSuppressed = IsTransientEntityPresentationSuppressed;
            transientEntityPresentationSuppressors.Add(token);
            // Clearing happens after the token is added, so an after-image spawned during the
            // clear is already blocked by SpawnEntityAfterImage's check.
            ClearTransientEntityPresentation();
            if (!wasSuppressed)
                TransientEntityPresentationSuppressionChanged?.Invoke(true);
            return new TransientEntityPresentationSuppressionLease(token);
        }

        /// <summary>
        /// Removes after-images from both routes SpawnEntityAfterImage can use: the service-managed
        /// ones and the pooled prefabs in PoolType.AfterImage.
        /// </summary>
        public static void ClearTransientEntityPresentation()
        {
            POBTcePresentationServices.ClearEntityAfterImagePresentations();
            AssetsManager.ClearPool(PoolType.AfterImage);
        }

        /// <summary>
        /// Returned as an IDisposable so callers can hold suppression in a using block.
        /// </summary>
        private sealed class TransientEntityPresentationSuppressionLease : IDisposable
        {
            private object token;

            public TransientEntityPresentationSuppressionLease(object token)
            {
                this.token = token;
            }

            public void Dispose()
            {
                // Nulling the token below makes a second Dispose a no-op, so a double dispose
                // cannot release another lease's token.
                if (token == null) return;
                ReleaseTransientEntityPresentationSuppression(token);
                token = null;
            }
        }

        /// <summary>
        /// Shared release path for leases. It signals the end of suppression only on the transition
        /// to an empty set.
        /// </summary>
        private static void ReleaseTransientEntityPresentationSuppression(object token)
        {
            if (token == null)
                return;
            // Remove returns false for a token that was never added or is already gone, and in
            // that case no event fires.
            if (!transientEntityPresentationSuppressors.Remove(token))
                return;
            if (!IsTransientEntityPresentationSuppressed)
                TransientEntityPresentationSuppressionChanged?.Invoke(false);
        }

        /// <summary>
        /// Shows the damage number and, for heals, a heal particle. The EnableDamageText setting
        /// gates both, so turning text off also hides heal particles.
        /// </summary>
        public static void SpawnTextAndEffects(this Core target, float damage, DamageType damageType, bool isCritical = false, int dir = 0)
        {
            if (!SettingPanel.EnableDamageText)
                return;
            // Summons get no number, but still reach the heal branch below.
            if (target.EntityType != EntityType.Summon)
            {
                damageColorKey.SetData(damageType, isCritical);
                // The colour depends on both damage type and critical flag, so a critical physical
                // hit can have its own colour entry.
                POBAssetsData.Current.DamageColors.TryGetValue(damageColorKey, out var colorInfo);
                // The cast truncates toward zero, so 12.9 shows as 12 and 0.6 shows as 0.
                int damageInt = (int)damage;
                var dn = prefabConfig.DamageNumber.Spawn(target.CeilingMid, damageInt);
                // The reset runs before the critical tweaks, so a pooled instance that last showed
                // a critical "!" goes back to the prefab's right-text state first.
                ResetDamageNumberState(dn, prefabConfig.DamageNumber);
                dn.SetColor(colorInfo.ColorValue);
                if (isCritical)
                {
                    // Critical hits are drawn 1.3 times larger, with "!" added as right-hand text.
                    dn.transform.localScale *= 1.3f;
                    dn.enableRightText = true;
                    dn.rightText = "!";
                }
            }

            // This check is independent of the summon check above, so healed summons still get the
            // particle.
            if (damageType == DamageType.Heal)
            {
                var healParticle = effectsConfig.GetHealFeedBack().Particle;

                if (healParticle)
                    AssetsManager.Spawn(healParticle, target.Root.transform.position, PoolType.None);
            }
        }

        /// <summary>
        /// 在指定Transform位置生成飘字（使用DamageNumbersPro）
        /// </summary>
        public static void SpawnPopupText(this Transform transform, string value, float duration = 1f)
        {
            // Popup text always uses the colour of a non-critical physical hit.
            damageColorKey.SetData(DamageType.Physical, false);
            POBAssetsData.Current.DamageColors.TryGetValue(damageColorKey, out var colorInfo);
            SpawnPopupText(transform.position, value, colorInfo.ColorValue, duration, 1f);
        }

        /// <summary>
        /// 在指定位置生成飘字（使用DamageNumbersPro）
        /// </summary>
        public static void SpawnPopupText(Vector3 position, string value, Color color, float duration, float scale = 1f)
        {
            // Falls back to the damage-number prefab when no dedicated popup prefab is assigned.
            var prefab = prefabConfig.TextPopup ? prefabConfig.TextPopup : prefabConfig.DamageNumber;
            var dn = prefab.Spawn(position, value);
            ResetDamageNumberState(dn, prefab);
            // Runs after the reset and before colour and lifetime, so the localized font is
            // applied to the freshly reset instance.
            LocalizedUIFontManager.ApplyTo(dn.gameObject);
            dn.SetColor(color);
            // Set after ResetDamageNumberState, which would otherwise overwrite it with the prefab
            // lifetime.
            dn.lifetime = duration;
            dn.SetScale(scale);
        }

        /// <summary>
        /// 重置 DamageNumber 状态，防止 From Prefab 只绑定一次的缓存导致设置不生效
        /// </summary>
        private static void ResetDamageNumberState(DamageNumber dn, DamageNumberMesh prefab)
        {
            // Only right-text and lifetime are restored. Scale and colour are set by each caller
            // after this runs.
            dn.enableRightText = prefab.enableRightText;
            dn.rightText = prefab.rightText;
            dn.lifetime = prefab.lifetime;
        }

        /// <summary>
        /// Does nothing while suppression is active. Otherwise it gives the presentation service
        /// the first chance to spawn the image. If the service declines, a pooled prefab goes into
        /// the AfterImage pool, which ClearTransientEntityPresentation empties.
        /// </summary>
        public static void SpawnEntityAfterImage(Core core, float durationOverride = 0f)
        {
            if (IsTransientEntityPresentationSuppressed)
                return;
            if (POBTcePresentationServices.TrySpawnEntityAfterImage(core, durationOverride))
                return;
            AssetsManager.Spawn(prefabConfig.EntityAfterImage, core.transform.position, Quaternion.identity, PoolType.AfterImage)
                .Init(core, durationOverride);
        }

        /// <summary>
        /// 获取实体当前适合的Sprite（用于残影等效果）
        /// 对于玩家，会根据武器状态返回对应的动画Sprite
        /// 对于敌人，返回实体SpriteRenderer当前的sprite
        /// </summary>
        public static Sprite GetAppropriateSprite(Core core)
        {
            // This check comes before the player check, so a core without a SpriteRenderer root
            // gets null even when it is the player.
            var spriteRenderer = core.RootRenderer as SpriteRenderer;
            if (spriteRenderer == null)
                return null;

            // 检查是否是玩家
            var player = Player.Instance;
            if (player && core == player.Core)
            {
                // 玩家：根据当前状态返回对应的武器动画sprite
                var currentState = player.StateMachine.CurrentState;
                // Weapon sprites are used only while the player is in one of the two attack
                // states. In any other state the player falls through to the root sprite, like
                // every other entity.
                if (currentState == player.PrimaryAttackState)
                {
                    return player.Core.Weapons[WeaponType.Primary].BaseSpriteRenderer.sprite;
                }
                else if (currentState == player.SecondaryAttackState)
                {
                    return player.Core.Weapons[WeaponType.Secondary].BaseSpriteRenderer.sprite;
                }
            }

            // 默认返回当前SpriteRenderer的sprite
            return spriteRenderer.sprite;
        }

        /// <summary>
        /// Entries are handled one after another, and each makes its own chance roll, so the number
        /// spawned can be anywhere from zero to the full count.
        /// </summary>
        public static void SpawnInfos(System.Random rng, IEnumerable<SpawnInfo> spawnInfos, Transform transform = null, List<GameObject> objects = null)
        {
            foreach (var info in spawnInfos)
            {
                SpawnInfoToPool(rng, info, transform, objects);
            }
        }

        public static void SpawnInfoToPool(System.Random rng, SpawnInfo spawnInfo, Transform transform = null, List<GameObject> objects = null)
        {
            // With a transform, Position is an offset from it; without one, Position is a world
            // position.
            var pos = transform ? transform.position + spawnInfo.Position : spawnInfo.Position;
            // The entry is skipped when the roll exceeds SpawnChance. With SpawnChance 0.25, a
            // roll of 0.6 skips it and a roll of 0.1 spawns it.
            if (spawnInfo.IsRandomSpawn && RandomHelper.NextFloat(rng) > spawnInfo.SpawnChance)
            {
                return;
            }

            // This synchronous path picks only through GetRandomObject and does not use the
            // Addressable cache.
            var goToSpawn = spawnInfo.GetRandomObject(rng);
            // The using scope tags everything spawned inside it with this entry's source label,
            // and the tag ends when the scope closes.
            using (PickupSpawnRegistry.WithSource(PickupSpawnSource.Named(PickupSpawnSourceKind.SpawnInfo, BuildSpawnInfoSourceLabel(spawnInfo))))
            {
                var spawnedObject = AssetsManager.Spawn(goToSpawn, pos, PoolType.Item);
                if (objects != null && spawnedObject)
                    objects.Add(spawnedObject);
            }
        }

        /// <summary>
        /// Entries are awaited one at a time, so their loads never overlap. Cancellation throws,
        /// while isCurrent turning false ends the loop quietly between entries.
        /// </summary>
        public static async UniTask SpawnInfosAsync(System.Random rng, IEnumerable<SpawnInfo> spawnInfos, Transform transform = null, List<GameObject> objects = null, CancellationToken token = default, Func<bool> isCurrent = null, IReadOnlyList<AddressableChanceObject> additionalAddressableChoices = null)
        {
            foreach (var info in spawnInfos)
            {
                token.ThrowIfCancellationRequested();
                if (isCurrent != null && !isCurrent())
                    return;
                await SpawnInfoToPoolAsync(rng, info, transform, objects, token, isCurrent, additionalAddressableChoices);
            }
        }

        /// <summary>
        /// As above, with each entry placed where locationResolver says (entries with no parent
        /// and no resolver use their Position as a world position); stops when canContinue turns
        /// false.
        /// </summary>
        public static async UniTask SpawnInfosAsync(System.Random rng, IEnumerable<SpawnInfo> spawnInfos, Transform parent, Func<SpawnInfo, Vector3> locationResolver, CancellationToken cancellationToken = default, Func<bool> canContinue = null)
        {
            // Without a resolver, the call is forwarded to the overload above: parent becomes the
            // offset transform and canContinue becomes isCurrent, and no object list is collected.
            if (locationResolver == null)
            {
                await SpawnInfosAsync(rng, spawnInfos, parent, null, cancellationToken, canContinue);
                return;
            }

            // On the resolver path, each entry's Position is ignored in favour of
            // locationResolver, and spawned objects are not collected.
            foreach (var info in spawnInfos)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (canContinue != null && !canContinue())
                    return;
                // Extra addressable choices are not supported on this path; the overload that
                // takes none is used.
                var spawnPrefab = await ResolveSpawnInfoPrefabAsync(rng, info, cancellationToken);
                // Checked again after the await, because cancellation or canContinue may change
                // while the prefab loads.
                cancellationToken.ThrowIfCancellationRequested();
                // A missing prefab or a stop request skips just this entry. The canContinue check
                // at the top of the next pass then decides whether to keep going.
                if (!spawnPrefab || (canContinue != null && !canContinue()))
                    continue;
                using (PickupSpawnRegistry.WithSource(PickupSpawnSource.Named(PickupSpawnSourceKind.SpawnInfo, BuildSpawnInfoSourceLabel(info))))
                {
                    AssetsManager.Spawn(spawnPrefab, locationResolver(info), PoolType.Item);
                }
            }
        }

        /// <summary>
        /// Returns the spawned object, or null when the entry lost its chance roll, had no prefab,
        /// or the context stopped being current. Cancellation surfaces as an exception instead.
        /// </summary>
        public static async UniTask<GameObject> SpawnInfoToPoolAsync(System.Random rng, SpawnInfo spawnInfo, Transform transform = null, List<GameObject> objects = null, CancellationToken token = default, Func<bool> isCurrent = null, IReadOnlyList<AddressableChanceObject> additionalAddressableChoices = null)
        {
            // The position is taken before the await, so it uses where the transform was when the
            // call started, not where it is after loading.
            var pos = transform ? transform.position + spawnInfo.Position : spawnInfo.Position;
            var spawnPrefab = await ResolveSpawnInfoPrefabAsync(rng, spawnInfo, token, additionalAddressableChoices);
            // Load cancellation only detaches this caller, so the token is checked again here
            // before anything spawns.
            token.ThrowIfCancellationRequested();
            if (isCurrent != null && !isCurrent())
                return null;

            if (!spawnPrefab)
                return null;

            using (PickupSpawnRegistry.WithSource(PickupSpawnSource.Named(PickupSpawnSourceKind.SpawnInfo, BuildSpawnInfoSourceLabel(spawnInfo))))
            {
                var spawnedObject = AssetsManager.Spawn(spawnPrefab, pos, PoolType.Item);
                // If the context is no longer current once the object exists, it goes straight
                // back to the pool rather than staying in the world.
                if (spawnedObject && isCurrent != null && !isCurrent())
                {
                    AssetsManager.ReturnObjectToPool(spawnedObject);
                    return null;
                }

                if (objects != null && spawnedObject)
                    objects.Add(spawnedObject);
                return spawnedObject;
            }
        }

        /// <summary>
        /// Uses the shared prefab cache as the loader, so repeated requests for the same
        /// Addressable load it only once.
        /// </summary>
        public static UniTask<GameObject> ResolveSpawnInfoPrefabAsync(System.Random rng, SpawnInfo spawnInfo, CancellationToken token = default, IReadOnlyList<AddressableChanceObject> additionalAddressableChoices = null)
        {
            return ResolveSpawnInfoPrefabAsync(rng, spawnInfo, LoadSpawnInfoAddressablePrefabAsync, token, additionalAddressableChoices);
        }

        /// <summary>
        /// The label follows the same priority as prefab resolution. An entry with no GameObject
        /// and three random objects is labelled "RandomObjects:3".
        /// </summary>
        private static string BuildSpawnInfoSourceLabel(SpawnInfo spawnInfo)
        {
            if (spawnInfo == null)
                return string.Empty;
            if (spawnInfo.GameObject)
                return spawnInfo.GameObject.name;
            if (spawnInfo.RandomObjects is { Count: > 0 })
                return $"RandomObjects:{spawnInfo.RandomObjects.Count}";
            if (spawnInfo.AddressableRandomObjects is { Count: > 0 })
                return $"AddressableRandomObjects:{spawnInfo.AddressableRandomObjects.Count}";
            if (spawnInfo.AddressablePrefab != null && spawnInfo.AddressablePrefab.RuntimeKeyIsValid())
                return spawnInfo.AddressablePrefab.RuntimeKey.ToString();
            return "SpawnInfo";
        }

        /// <summary>
        /// Resolution order is: null spawn info, then the chance roll, then the local random list,
        /// then the addressable random pick, then the fixed GameObject, then the single Addressable
        /// prefab, and otherwise null. The loader is passed in, so the caller decides how
        /// addressable references become prefabs.
        /// </summary>
        public static async UniTask<GameObject> ResolveSpawnInfoPrefabAsync(System.Random rng, SpawnInfo spawnInfo, Func<AssetReferenceT<GameObject>, CancellationToken, UniTask<GameObject>> loadAddressablePrefabAsync, CancellationToken token = default, IReadOnlyList<AddressableChanceObject> additionalAddressableChoices = null)
        {
            if (spawnInfo == null)
                return null;
            // The chance roll happens here, so every async spawn path rolls once per entry before
            // anything loads.
            if (spawnInfo.IsRandomSpawn && RandomHelper.NextFloat(rng) > spawnInfo.SpawnChance)
                return null;

            var localObjects = spawnInfo.RandomObjects;
            if (localObjects is { Count: > 0 })
                return spawnInfo.GetRandomObject(rng);

            var addressableObjects = spawnInfo.AddressableRandomObjects;
            // Extra choices count even when the entry's own addressable list is empty, so they
            // alone can supply the pick.
            if ((addressableObjects is { Count: > 0 }) || (additionalAddressableChoices is { Count: > 0 }))
            {
                var randomPrefab = spawnInfo.GetRandomAddressableObject(rng, additionalAddressableChoices);
                // A pick without a prefab does not end resolution; it falls through to the fixed
                // GameObject and the single Addressable prefab.
                if (randomPrefab?.Prefab != null)
                    return await loadAddressablePrefabAsync(randomPrefab.Prefab, token);
            }

            if (spawnInfo.GameObject)
                return spawnInfo.GameObject;

            if (spawnInfo.AddressablePrefab != null && spawnInfo.AddressablePrefab.RuntimeKeyIsValid())
                return await loadAddressablePrefabAsync(spawnInfo.AddressablePrefab, token);

            return null;
        }

        private static async UniTask<GameObject> LoadSpawnInfoAddressablePrefabAsync(AssetReferenceT<GameObject> reference, CancellationToken token)
        {
            // AttachExternalCancellation cancels only this caller's await. The shared load keeps
            // running and still fills the cache for later callers.
            return await refreshPickupPrefabCache.LoadAsync(reference).AttachExternalCancellation(token);
        }

        /// <summary>
        /// Keeps two maps keyed by AssetGUID: finished handles in handles, and loads still running
        /// in loadingTasks. These let concurrent requests share one load.
        /// </summary>
        private sealed class RefreshPickupPrefabCache
        {
            private readonly Dictionary<string, AsyncOperationHandle<GameObject>> handles =
                new Dictionary<string, AsyncOperationHandle<GameObject>>();
            private readonly Dictionary<string, AsyncLazy<GameObject>> loadingTasks =
                new Dictionary<string, AsyncLazy<GameObject>>();

            /// <summary>
            /// When two callers ask for the same GUID at once, the first creates the lazy load and
            /// the second awaits that same one. Once it succeeds, later calls return the cached
            /// Result without awaiting any load.
            /// </summary>
            public async UniTask<GameObject> LoadAsync(AssetReferenceT<GameObject> reference)
            {
                if (reference == null || !reference.RuntimeKeyIsValid())
                    return null;

                var key = reference.AssetGUID;
                if (handles.TryGetValue(key, out var cachedHandle))
                {
                    // A handle that is no longer valid is dropped and the asset is loaded again
                    // below.
                    if (cachedHandle.IsValid())
                        return cachedHandle.Result;
                    handles.Remove(key);
                }

                if (loadingTasks.TryGetValue(key, out var loadingTask))
                    return await loadingTask;

                // AsyncLazy starts InternalLoadAsync on its first await and gives every awaiter
                // the same result.
                loadingTask = new AsyncLazy<GameObject>(() => InternalLoadAsync(reference));
                loadingTasks[key] = loadingTask;
                try
                {
                    return await loadingTask;
                }
                finally
                {
                    // Removed on success, on null failure and on exception alike, so a failed load
                    // is not remembered and the next request tries again.
                    loadingTasks.Remove(key);
                }
            }

            private async UniTask<GameObject> InternalLoadAsync(AssetReferenceT<GameObject> reference)
            {
                var handle = reference.LoadAssetAsync();
                await handle.Task;

                // On failure the handle is released and null is returned. Only successful handles
                // go into handles.
                if (handle.Status != AsyncOperationStatus.Succeeded)
                {
                    Debug.LogWarning($"[RefreshPickupPrefabCache] Failed to load AssetReference: {reference.AssetGUID}");
                    if (handle.IsValid())
                        Addressables.Release(handle);
                    return null;
                }

                handles[reference.AssetGUID] = handle;
                return handle.Result;
            }
        }

        /// <summary>
        /// Works out where the projectile appears, which way it faces and what data it uses, then
        /// spawns it from the pool. The angle comes from mouse aim if that resolves, otherwise from
        /// aiming at the target when AimAtTarget is set, otherwise from the given direction. A
        /// parent-angle offset and a random spread are then added on top.
        /// </summary>
        public static Projectile SpawnProjectile(object spawnSource, Core sourceCore, ProjectileSpawnInfo info, Vector3 spawnPos, Vector2 direction, int facingDir, float angleOffset = 0f, Core aimTarget = null, IEnumerable<AttackModifier> initialModifiers = null, WeaponDataSO spawnWeaponOverride = null, Vector2? mouseAimPoint = null)
        {
            var posTarget = info.OnCorePosition ? sourceCore.transform.position : spawnPos;
            var randomPos = info.RandomPosition;

            var dir = direction;
            var currentFacingDir = facingDir;

            // The configured offset is mirrored by facing, so the same offset lands on the facing
            // side for both directions.
            var finalSpawnPos = VectorUtilities.PosFromOffSet(posTarget, info.offset, currentFacingDir);
            // A DepthOffset of 0 places the projectile at z 0. A DepthOffset of 0.5 with a source
            // at z 2 places it at z 2.5.
            finalSpawnPos.z = info.DepthOffset == 0 ? 0 : posTarget.z + info.DepthOffset;
            // 随机位置偏移
            if (randomPos != Vector2.zero)
            {
                // Each axis gets its own uniform jitter in plus or minus RandomPosition, so (1, 0)
                // spreads projectiles only horizontally.
                var tempX = Random.Range(-randomPos.x, randomPos.x);
                var tempY = Random.Range(-randomPos.y, randomPos.y);
                finalSpawnPos += new Vector3(tempX, tempY, 0);
            }

            // An explicit aimTarget takes priority over the source's current target.
            var target = aimTarget != null ? aimTarget : sourceCore?.CurrentTargetCore;
            var rotationAngle = 0f;
            var mouseFacingDir = facingDir;
            // Mouse aim is tried only when a point is given and the projectile is neither placed
            // on the target nor rotated by its parent. When it succeeds, it supplies both the
            // final angle and the facing.
            var mouseResolved = mouseAimPoint.HasValue && !info.OntargetPosition && !info.InheritParentRotation &&
                                MouseWeaponAim.TryResolveAngle(finalSpawnPos, mouseAimPoint.Value, dir, out rotationAngle, out mouseFacingDir);
            if (mouseResolved)
            {
                currentFacingDir = mouseFacingDir;
            }

            // 如果有目标且需要瞄准，进行方向修正（优先使用配置的强制瞄准）
            if (!mouseResolved && info.AimAtTarget && target != null)
            {
                // The cast to Vector2 drops z, so a depth difference does not tilt the aim.
                var toTarget = ((Vector2)(target.DamagePosition - finalSpawnPos)).normalized;
                if (toTarget != Vector2.zero)
                {
                    // 按 X 方向判定左右翻转，保留原始方向中可能编码的上下倾角。
                    currentFacingDir = toTarget.x >= 0 ? 1 : -1;
                    // The direction is stored relative to facing. A target direction of (-0.6,
                    // 0.8) sets facing to -1 and dir to (0.6, 0.8), and AngleFromVector2 applies
                    // the mirror.
                    dir = new Vector2(toTarget.x * currentFacingDir, toTarget.y);
                }
            }

            // 方向为零时使用默认角度（0度）避免出现NaN
            if (!mouseResolved)
            {
                // A mouse-resolved angle is kept as is. Only the other paths turn dir into an
                // angle here.
                rotationAngle = dir == Vector2.zero ? 0f : VectorUtilities.AngleFromVector2(dir, currentFacingDir);
            }
            // 如果需要继承父级角度
            if (info.InheritParentRotation)
            {
                // angleOffset is added to the angle only for projectiles that inherit their
                // parent's rotation. It is still used below to narrow the random window.
                rotationAngle += angleOffset;
            }

            if (info.randomDirection)
            {
                // The window shrinks by angleOffset at both ends. With min 10, max 50 and offset
                // 5, the random range is 15 to 45.
                var minA = info.minAngle + angleOffset;
                var maxA = info.maxAngle - angleOffset;
                var randomAngle = Random.Range(minA, maxA);
                // Multiplied by facing so the spread mirrors when the source faces left.
                rotationAngle += randomAngle * currentFacingDir;
            }

            var rotation = Quaternion.Euler(0, 0, rotationAngle);

            // The data check comes after the placement maths but before the pool spawn, so a
            // missing ProjectileData spawns nothing.
            var baseData = info.GetProjectileDataSafe();
            if (baseData == null)
            {
                Debug.LogWarning($"[SpawnProjectile] ProjectileData is null, skipping spawn. Source: {spawnSource}");
                return null;
            }

            var spawnData = ProjectileOverrideManager.Resolve(baseData, spawnSource);
            var projectile = AssetsManager.Spawn(prefabConfig.ProjectileBase, finalSpawnPos, rotation, PoolType.Projectiles);
            // Override data is passed only when the override manager returned a different object.
            // If it returned the base data, null tells the projectile to use its own spawn info.
            projectile.CreateProjectile(spawnSource, info, sourceCore, ReferenceEquals(spawnData, baseData) ? null : spawnData, initialModifiers, spawnWeaponOverride, mouseResolved);
            return projectile;
        }

        /// <summary>
        /// Uses the caller's position and rotation unchanged, with none of the aim maths above. The
        /// explicit projectileData wins over the info's data and is always passed on, with no
        /// weapon override and mouse aim off.
        /// </summary>
        public static Projectile SpawnResolvedProjectile(object spawnSource, Core sourceCore, ProjectileSpawnInfo info,
            ProjectileDataSO projectileData, Vector3 position, Quaternion rotation,
            IEnumerable<AttackModifier> initialModifiers = null)
        {
            var spawnData = projectileData ? projectileData : info.GetProjectileDataSafe();
            if (spawnData == null)
            {
                Debug.LogWarning($"[SpawnResolvedProjectile] ProjectileData is null, skipping spawn. Source: {spawnSource}");
                return null;
            }

            var projectile = AssetsManager.Spawn(prefabConfig.ProjectileBase, position, rotation, PoolType.Projectiles);
            projectile.CreateProjectile(spawnSource, info, sourceCore, spawnData, initialModifiers, null, false);
            return projectile;
        }

        // 兼容旧调用保留
        public static Projectile SpawnProjectile(object spawnSource, Core sourceCore, ProjectileSpawnInfo info, Vector3 spawnPos, int facingDir, Core aimTarget = null)
        {
            // Uses the info's own direction with no angle offset.
            return SpawnProjectile(spawnSource, sourceCore, info, spawnPos, info.direction, facingDir, 0f, aimTarget);
        }



        public static void SpawnProjectilesWithParentRotation(object spawnSource, Core source, List<ProjectileSpawnInfo> infos, Vector3 spawnPos, int facingDir, float parentAngle, IReadOnlyList<Transform> inheritedAccessibleTargets = null)
        {
            // Returns early when the source root is inactive or there is nothing to spawn.
            if (!source.Root.activeSelf || infos == null || infos.Count == 0)
                return;
            foreach (var info in infos)
            {
                var dir = info.direction;
                var inheritedAngle = 0f;
                // Only inheriting entries are changed. The others go through with their configured
                // direction, facing and a zero angle offset.
                if (info.InheritParentRotation)
                {
                    // 父级已经负责施法朝向，这里只补继承角度，避免投射物再次翻转。
                    if (info.randomDirection)
                    {
                        // For random spreads, the parent angle rotates the direction vector
                        // instead of being passed as angleOffset, which would narrow the random
                        // window in SpawnProjectile.
                        dir = Quaternion.Euler(0, 0, parentAngle) * dir;
                    }
                    else
                    {
                        // 把父级激活时的角度传下去，这样根朝向会参与最终旋转计算。
                        inheritedAngle = parentAngle;
                    }
                    // 继承父级方向时保持施法方向一致；否则 spawnPos 已经位于施法者真实一侧，
                    // 再乘施法方向会把复合投射物错误地翻到人物另一侧。
                    dir.x *= facingDir;
                }
                // Created inside the loop, so each projectile gets its own modifier and its own
                // copy of the target list.
                IEnumerable<AttackModifier> inheritedModifiers = CreateAccessibleTargetModifiers(inheritedAccessibleTargets);
                SpawnProjectile(spawnSource, source, info, spawnPos, dir, facingDir, inheritedAngle, initialModifiers: inheritedModifiers);
            }
        }

        /// <summary>
        /// Returns null when there are no targets, so SpawnProjectile gets no initial modifiers.
        /// </summary>
        private static IEnumerable<AttackModifier> CreateAccessibleTargetModifiers(IReadOnlyList<Transform> inheritedAccessibleTargets)
        {
            if (inheritedAccessibleTargets == null || inheritedAccessibleTargets.Count == 0)
                return null;

            var modifier = new AccessibleTargetModifier();
            // The list is copied, so later changes to the caller's list do not reach this
            // modifier.
            modifier.SetValue(new List<Transform>(inheritedAccessibleTargets));
            return new AttackModifier[] { modifier };
        }

        /// <summary>
        /// baseAngle becomes angleOffset, which only has an effect on entries with
        /// InheritParentRotation or randomDirection.
        /// </summary>
        public static void SpawnProjectiles(object spawnSource, Core source, List<ProjectileSpawnInfo> infos, Vector3 spawnPos, int facingDir, float baseAngle = 0f)
        {
            if (!source.Root.activeSelf)
                return;
            foreach (var info in infos)
            {
                SpawnProjectile(spawnSource, source, info, spawnPos, info.direction, facingDir, baseAngle);
            }
        }

        /// <summary>
        /// Chooses a source based on T. Cards, weapons, affixes and forges come from providers.
        /// Relics and talents come from dictionaries. POBItemDataSO searches every source in turn.
        /// Any other T matches no case and logs "No collection exists".
        /// </summary>
        public static T GetItemData<T>(string id) where T : class
        {
            // Cards are handled before the switch and return on both success and failure.
            if (typeof(T) == typeof(CardDataSO))
            {
                if (CardDataProvider.TryGetCard(id, out var card) && card is T item)
                    return item;
                Debug.LogWarning($"GetItemData: Item not found or is null for ID '{id}' in {typeof(T).Name}");
                return default;
            }

            Dictionary<string, T> typedCollection = null;
            switch (true)
            {
                case true when typeof(T) == typeof(RelicDataSO):
                    // The as-cast succeeds only when the dictionary's value type is exactly T, so
                    // a missing RelicConfig also leaves null here.
                    typedCollection = POBAssets.RelicConfig?.RelicData as Dictionary<string, T>;
                    break;

                case true when typeof(T) == typeof(WeaponDataSO):
                    // Provider lookups return only data that is already loaded. A miss sets
                    // typedCollection to null, so the log below reads "No collection exists"
                    // rather than "not found".
                    if (WeaponDataProvider.TryGetLoaded(id, out var weaponData) && weaponData is T weapon)
                        return weapon;
                    typedCollection = null;
                    break;

                case true when typeof(T) == typeof(TalentDataSO):
                    typedCollection = POBAssets.TalentById as Dictionary<string, T>;
                    break;

                case true when typeof(T) == typeof(AffixesDataSO):
                    if (WeaponModDataProvider.TryGetLoadedAffix(id, out var affix) && affix is T affixData)
                        return affixData;
                    typedCollection = null;
                    break;

                case true when typeof(T) == typeof(WeaponForgeDataSO):
                    if (WeaponModDataProvider.TryGetLoadedForge(id, out var forge) && forge is T forgeData)
                        return forgeData;
                    typedCollection = null;
                    break;

                case true when typeof(T) == typeof(POBItemDataSO):
                    // 跨集合查询：从所有相关集合中获取基类 POBItemDataSO
                    if (WeaponDataProvider.TryGetLoaded(id, out var weapons) && weapons is T w2) return w2;
                    if (CardDataProvider.TryGetCard(id, out var card) && card is T c) return c;
                    RelicDataSO r = null;
                    // The comparison with true makes a missing RelicConfig or RelicData count as
                    // not found, instead of throwing.
                    if (POBAssets.RelicConfig?.RelicData?.TryGetValue(id, out r) == true && r is T r2) return r2;
                    if (WeaponModDataProvider.TryGetLoadedForge(id, out var f) && f is T f2) return f2;
                    if (WeaponModDataProvider.TryGetLoadedAffix(id, out var a) && a is T a2) return a2;
                    if (POBAssets.TalentById.TryGetValue(id, out var t) && t is T t2) return t2;
                    Debug.LogWarning($"GetItemData<POBItemDataSO>: ID '{id}' not found in any registry");
                    return default;
            }

            if (typedCollection == null)
            {
                Debug.LogWarning($"GetItemData: No collection exists for type {typeof(T).Name}");
                return default;
            }

            // An entry stored as null is treated as missing.
            if (typedCollection.TryGetValue(id, out var item2) && item2 != null)
                return item2;

            Debug.LogWarning($"GetItemData: Item not found or is null for ID '{id}' in {typeof(T).Name}");
            return default;
        }



        public static void FeedBacks(FeedBacksInfo[] infos, Core core)
        {
            // Each feedback plays at the core's damage position, through the non-combat path.
            if (infos == null || infos.Length <= 0) return;
            foreach (var info in infos)
            {
                FeedBack(info, core, core.DamagePosition);
            }
        }

        public static GameObject FeedBack(FeedBacksInfo info, Core core, Vector3 position)
        {
            return FeedBack(info, core, position, false);
        }

        /// <summary>
        /// Plays the particle first, then the sound, then the screen shake. With combat set, each
        /// one goes through its combat channel instead. Returns the spawned particle GameObject, or
        /// null when there is none.
        /// </summary>
        public static GameObject FeedBack(FeedBacksInfo info, Core core, Vector3 position, bool combat)
        {
            var particle = Particle(info.ParticleInfo, core, position, info.ShouldIgnoreVFXIntensity);
            if (combat)
                POBUtilities.CombatImpactParticleState.Apply(particle);

            if (info.AudioInfo.AudioClip)
            {
                // Combat sound goes through AudioManager only when the combat impact profile is
                // not the standard one. Otherwise it goes through the ordinary SFX event, like
                // non-combat sound.
                if (combat && !CombatImpactProfile.IsStandard)
                {
                    PersistentSingleton<AudioManager>.Instance.PlayCombatSFXAudio(info.AudioInfo);
                }
                else
                {
                    SFXEvent.Trigger(info.AudioInfo);
                }
            }

            // The shake starts at the core's transform, not at the given position, and haptics
            // depend on whether the core is the player.
            if (info.ShakeConfig)
            {
                // 反馈震屏统一走表现层通道
                if (combat)
                    EffectManager.ShakeCombat(info.ShakeConfig, core.transform.position, Vector3.one, core.IsPlayer);
                else
                    EffectManager.Shake(info.ShakeConfig, core.transform.position, Vector3.one, core.IsPlayer);
            }
            return particle;
        }

        /// <summary>
        /// The same bundle without a core: the caller supplies facing, parent and speed, and
        /// intensity follows the global setting unless the info ignores it. The shake starts at the
        /// given position, and useHaptic takes the place of the player check.
        /// </summary>
        public static GameObject FeedBackPure(this FeedBacksInfo info, Vector3 position, bool useHaptic = true, int facingDir = 1, Transform parent = null, float speed = 1)
        {
            var particle = ParticlePure(info.ParticleInfo, position, facingDir, parent, speed, info.ShouldIgnoreVFXIntensity);

            if (info.AudioInfo.AudioClip)
            {
                SFXEvent.Trigger(info.AudioInfo);
            }
            if (info.ShakeConfig)
                EffectManager.Shake(info.ShakeConfig, position, Vector3.one, useHaptic);

            return particle;
        }



        public static GameObject Particle(ParticleInfo pInfo, Core core, Vector3 position, bool ignoreVFXIntensity = false)
        {
            // When Root is set, Movement is looked up as a core component; otherwise it is
            // searched for among the children.
            var movement = core.Root ? core.GetCoreComponent<Movement>() : core.GetComponentInChildren<Movement>();

            // Facing defaults to 1 when DontUseOwnerPos is set or no Movement is found.
            var dir = pInfo.DontUseOwnerPos ? 1 : movement?.FacingDirection ?? 1;
            var attackSpeed = 1f;
            // Playback speed follows the core's attack speed when it has Stats, so faster attacks
            // play their effects faster.
            if (core.TryGetCoreComponent<Stats>(out var stats))
                attackSpeed = stats.AttackSpeed;
            var particle = ParticlePure(pInfo, position, dir, core.transform, attackSpeed, ignoreVFXIntensity, core);
            // Binding to the core's time domain lets the effect follow that domain's time scale.
            BindSpawnedEffectToTimeDomain(particle, core.Domain);
            return particle;
        }

        public static GameObject ParticlePure(ParticleInfo pInfo, Vector3 position, int dir, Transform parent = null, float speed = 1, bool ignoreVFXIntensity = false, Core vfxCore = null)
        {
            // Selects the source object by ParticleType. An unknown type, or an empty slot for the
            // chosen type, spawns nothing and returns null.
            Object target = pInfo.Type switch
            {
                ParticleType.ParticleSystem => pInfo.ParticleSystem,
                ParticleType.Animator => pInfo.AnimParticle,
                ParticleType.GameObject => pInfo.Particle,
                _ => null
            };
            if (!target)
                return null;

            // Vector3.back is (0, 0, -1), so this moves the position 0.1 along -z. The shifted
            // value is used only by the last of the three placement modes.
            var spawnPos = position + Vector3.back * 0.1f;
            // With DontUseOwnerPos, Offset is used as an absolute world position and the owner's
            // position is ignored.
            var finalPos = pInfo.DontUseOwnerPos ? pInfo.Offset : VectorUtilities.PosFromOffSet(spawnPos, pInfo.Offset, dir);

            Object spawnObject;
            if (pInfo.AsChild && parent)
            {
                // As a child, Offset is passed relative to the parent. This mode takes priority
                // when both AsChild and a parent are present.
                spawnObject = AssetsManager.Spawn(target, parent, pInfo.Offset, pInfo.RandomRotation);
            }
            else if (pInfo.FlipByDirection)
            {
                // The flip mode starts from the prefab's own rotation and the unshifted position,
                // and lets SpawnWithFlip mirror by dir.
                var baseRotation = target is Component comp ? comp.transform.rotation : ((GameObject)target).transform.rotation;
                spawnObject = AssetsManager.SpawnWithFlip(target, position, pInfo.Offset, dir, baseRotation);
            }
            else
            {
                // NoRotation wins over RandomRotation. With neither set, a dir of -1 turns the
                // effect 180 degrees.
                var rotation = Quaternion.Euler(0, 0,
                    pInfo.NoRotation ? 0f :
                    pInfo.RandomRotation ? Random.Range(0f, 360f) :
                    dir == 1 ? 0f : 180f);
                spawnObject = AssetsManager.Spawn(target, finalPos, rotation);
            }

            // The spawn can come back as a component or a GameObject, so it is reduced to its
            // GameObject here for the steps below.
            GameObject spawnedGo = spawnObject switch
            {
                ParticleSystem ps => ps.gameObject,
                Animator anim => anim.gameObject,
                GameObject go => go,
                _ => null
            };

            if (spawnedGo)
                ApplySpawnPlaybackSpeed(spawnObject, speed);

            // UseOwnerDir replaces the spawned scale with (dir, 1, 1), discarding any scale the
            // prefab had.
            if (spawnedGo && pInfo.UseOwnerDir)
            {
                var scale = Vector3.one;
                scale.x *= dir;
                spawnedGo.transform.localScale = scale;
            }
            else if (spawnedGo && pInfo.AsChild && pInfo.IgnoreOwnerFlip)
            {
                var sourceTransform = target is Component sourceComponent ? sourceComponent.transform : ((GameObject)target).transform;
                spawnedGo.transform.localScale = sourceTransform.localScale;
            }

            // Runs even when no GameObject resolved, because ApplyVFXIntensity returns on its own
            // when there is nothing to change.
            ApplyVFXIntensity(spawnObject, ResolveVFXIntensity(SettingPanel.VFXIntensity, vfxCore, ignoreVFXIntensity));
            return spawnedGo;
        }

        internal static void ApplySpawnPlaybackSpeed(Object obj, float speed)
        {
            GameObject go = obj switch
            {
                ParticleSystem ps => ps.gameObject,
                Animator anim => anim.gameObject,
                GameObject g => g,
                _ => null
            };

            if (!go)
                return;

            // The state component is added once and hidden in the inspector. A pooled object that
            // comes back reuses its existing component.
            var state = go.GetComponent<SpawnPlaybackSpeedState>();
            if (!state)
            {
                state = go.AddComponent<SpawnPlaybackSpeedState>();
                state.hideFlags |= HideFlags.HideInInspector;
            }

            state.Apply(go, speed);
        }

        /// <summary>
        /// Dims every particle system and sprite under the object, inactive ones included, to the
        /// clamped intensity. A value of 1.4 becomes 1 and -0.2 becomes 0. Each target keeps its
        /// own state component, and the root's state records the others as dependents.
        /// </summary>
        public static void ApplyVFXIntensity(Object obj, float intensity)
        {
            GameObject go = obj switch
            {
                ParticleSystem ps => ps.gameObject,
                Animator anim => anim.gameObject,
                GameObject g => g,
                _ => null
            };

            if (!go)
                return;

            var alpha = Mathf.Clamp01(intensity);
            // rootState is passed through every registration, so the root gets at most one state
            // component per call, created only when needed.
            var rootState = go.GetComponent<VFXIntensityState>();

            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (ps)
                {
                    var state = EnsureVFXIntensityState(ps.gameObject, ps.GetComponent<VFXIntensityState>());
                    rootState = RegisterVFXIntensityTarget(go, rootState, state);
                    var renderer = ps.GetComponent<ParticleSystemRenderer>();
                    // Alpha goes either through the renderer's _Color or _TintColor, or through
                    // the particle colours. Whichever one is not dimmed is restored, so the two
                    // never dim the same system together.
                    if (TryGetRendererVFXColorProperty(renderer, out var rendererMaterial, out var rendererPropertyId))
                    {
                        state.ApplyRendererAlpha(renderer, rendererMaterial, rendererPropertyId, alpha);
                        state.RestoreParticleAlpha(ps);
                    }
                    else
                    {
                        state.RestoreRendererAlpha(renderer);
                        state.ApplyParticleAlpha(ps, alpha);
                    }
                }
            }

            foreach (var sr in go.GetComponentsInChildren<SpriteRenderer>(true))
            {
                if (sr)
                {
                    var state = EnsureVFXIntensityState(sr.gameObject, sr.GetComponent<VFXIntensityState>());
                    rootState = RegisterVFXIntensityTarget(go, rootState, state);
                    state.ApplySpriteAlpha(sr, alpha);
                }
            }
        }

        /// <summary>
        /// Returns the component passed in when it already exists. Otherwise it adds a new one,
        /// hidden from the inspector.
        /// </summary>
        private static VFXIntensityState EnsureVFXIntensityState(GameObject go, VFXIntensityState state)
        {
            if (state)
                return state;

            state = go.AddComponent<VFXIntensityState>();
            state.hideFlags |= HideFlags.HideInInspector;
            return state;
        }

        /// <summary>
        /// A target that is the root itself is not registered as its own dependent; its state
        /// becomes the root state.
        /// </summary>
        private static VFXIntensityState RegisterVFXIntensityTarget(GameObject root, VFXIntensityState rootState, VFXIntensityState targetState)
        {
            if (targetState.gameObject == root)
                return targetState;

            rootState = EnsureVFXIntensityState(root, rootState);
            rootState.RegisterDependentState(targetState);
            return rootState;
        }

        /// <summary>
        /// Reads the sharedMaterial. Returns false when there is no renderer, no material, or
        /// neither colour property.
        /// </summary>
        private static bool TryGetRendererVFXColorProperty(ParticleSystemRenderer renderer, out Material material, out int propertyId)
        {
            material = renderer ? renderer.sharedMaterial : null;
            propertyId = 0;
            if (!material)
                return false;

            propertyId = material.HasProperty(ColorPropertyId)
                ? ColorPropertyId
                : material.HasProperty(TintColorPropertyId)
                    ? TintColorPropertyId
                    : 0;
            return propertyId != 0;
        }

        /// <summary>
        /// Resolves the intensity under the source core's policy, then binds the object to that
        /// core's time domain. Both steps are skipped when sourceCore is missing.
        /// </summary>
        public static void ApplyVFXIntensity(this Object obj, float intensity, Core sourceCore)
        {
            ApplyVFXIntensity(obj, ResolveVFXIntensity(intensity, sourceCore));
            if (sourceCore)
                BindSpawnedEffectToTimeDomain(obj, sourceCore.Domain);
        }

        /// <summary>
        /// Returns full intensity when the effect opts out or its source core does not follow the
        /// player's VFX settings. With a setting of 0.4 and such a core, the result is 1, not 0.4.
        /// </summary>
        internal static float ResolveVFXIntensity(float intensity, Core sourceCore, bool ignoreVFXIntensity = false)
        {
            if (ignoreVFXIntensity)
                return 1f;

            if (sourceCore != null && !VFXSourcePolicy.UsesPlayerVFXSettings(sourceCore))
                return 1f;

            return intensity;
        }

        public static void BindSpawnedEffectToTimeDomain(this Object obj, TimeDomain domain)
        {
            GameObject go = obj switch
            {
                ParticleSystem ps => ps.gameObject,
                Animator anim => anim.gameObject,
                GameObject gameObject => gameObject,
                _ => null
            };
            if (!go)
                return;

            // A TimeAwareParticle is added to the root only. Child TimeAwareParticle components
            // that already exist are configured, but none are created on children.
            if (go.GetComponentInChildren<ParticleSystem>(true))
            {
                var state = go.GetComponent<TimeAwareParticle>();
                if (!state)
                    state = go.AddComponent<TimeAwareParticle>();
                state.Configure(domain);

                foreach (var child in go.GetComponentsInChildren<TimeAwareParticle>(true))
                {
                    if (child && ReferenceEquals(child, state) == false)
                        child.Configure(domain);
                }
            }

            // Animators and Spine objects get a TimeAwareAnimator, following the same
            // root-plus-existing-children rule as particles.
            if (HasAnimatorOrSpine(go))
            {
                var state = go.GetComponent<TimeAwareAnimator>();
                if (!state)
                    state = go.AddComponent<TimeAwareAnimator>();
                state.Configure(domain);

                foreach (var child in go.GetComponentsInChildren<TimeAwareAnimator>(true))
                {
                    if (child && ReferenceEquals(child, state) == false)
                        child.Configure(domain);
                }
            }
        }

        /// <summary>
        /// Checks for an Animator first. Failing that, it scans every component's full type name
        /// for the "Spine.Unity" prefix with an ordinal comparison, so no Spine types are
        /// referenced here.
        /// </summary>
        private static bool HasAnimatorOrSpine(GameObject target)
        {
            if (!target)
                return false;
            if (target.GetComponentInChildren<Animator>(true))
                return true;

            foreach (var component in target.GetComponentsInChildren<Component>(true))
            {
                // Components that come back destroyed or unresolved test false and are skipped
                // before their type is read.
                if (!component)
                    continue;
                var typeName = component.GetType().FullName;
                if (typeName != null && typeName.StartsWith("Spine.Unity", StringComparison.Ordinal))
                    return true;
            }
            return false;
        }
    }
}
