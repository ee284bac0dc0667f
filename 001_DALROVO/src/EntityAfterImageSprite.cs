/*
 * Spawns a fading after-image of a Core's current look, and the object is pooled and reused
 * between Init calls. Init picks one of two paths. For a SpriteRenderer root it shows the sprite
 * on this object and tweens its color to clear. For a MeshRenderer root it snapshots the mesh,
 * tweens a per-instance material to clear and redraws the snapshot on every update of a separate
 * tween. Either path returns the object to the pool when its tween completes, or at once if
 * neither path applies; while enabled, the fade tweens follow the time system's speed for the
 * Core's domain.
 */
using DG.Tweening;
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using DALROVO.Utilities;
using UnityEngine;

namespace DALROVO
{
    public class EntityAfterImageSprite:MonoBehaviour
    {
        /// <summary>
        /// Template for the mesh path. Awake copies it into aiMaterial, and when it is unassigned
        /// the mesh path never plays.
        /// </summary>
        [SerializeField] private Material meshMat;
        private SpriteRenderer spriteRenderer;
        private Tweener alphaTween;
        private Tween meshDrawTween;
        private Tweener meshColorTween;
        /// <summary>
        /// Per-instance copy of meshMat, so setting its texture and fading its color leave the
        /// shared asset unchanged.
        /// </summary>
        private Material aiMaterial;
        private Mesh mesh;
        /// <summary>
        /// World matrix of the source renderer with the configured offset added to its translation;
        /// the draw callback reuses it on every update.
        /// </summary>
        private Matrix4x4 matrix4X4;
        /// <summary>
        /// Domain whose speed changes this instance follows; Init replaces it with the Core's
        /// domain.
        /// </summary>
        private TimeDomain _domain = TimeDomain.Player;

        private static EffectsConfig config => ConfigInitSingleton<EffectsConfig>.Current;

        private void Awake()
        {
            spriteRenderer = GetComponent<SpriteRenderer>();
            // Stays hidden until PlaySR enables it, so a pooled instance shows nothing before
            // Init.
            spriteRenderer.enabled = false;
            
            if (meshMat)
            {    
                aiMaterial = new Material(meshMat);
            }
        }

        private void OnEnable()
        {
            // Subscribes only while enabled; OnDisable removes the same handler.
            if (PersistentSingleton<POBTimeSystem>.Instance != null)
            {
                PersistentSingleton<POBTimeSystem>.Instance.OnDomainSpeedChanged += HandleDomainSpeedChanged;
            }
        }

        public void Init(Core core, float durationOverride = 0f)
        {
            _domain = core.Domain;
            // Kills any mesh tweens left from the previous use of this pooled object before a new
            // one starts.
            StopMeshTweens();
            float decayDuration = durationOverride > 0f ? durationOverride : config.DecayDuration;
            // The sprite path is tried first; PlayMR runs only when the root is not a
            // SpriteRenderer.
            if (!PlaySR(core, decayDuration) && !PlayMR(core, decayDuration))
            {
                ReturnToPool();
            }
            if (PersistentSingleton<POBTimeSystem>.Instance != null)
            {
                // Applies the domain's current speed at once, so an after-image spawned during a
                // slowed or stopped domain starts at the matching rate.
                ApplyDomainSpeed(PersistentSingleton<POBTimeSystem>.Instance.GetDomainSpeed(_domain));
            }
        }

        private void OnDisable()
        {
            alphaTween?.Pause();
            StopMeshTweens();
            spriteRenderer.enabled = false;
            if (PersistentSingleton<POBTimeSystem>.Instance != null)
            {
                PersistentSingleton<POBTimeSystem>.Instance.OnDomainSpeedChanged -= HandleDomainSpeedChanged;
            }
        }

        private void HandleDomainSpeedChanged(TimeDomain domain, float speed)
        {
            if (domain != _domain)
            {
                return;
            }

            ApplyDomainSpeed(speed);
        }

        private void ApplyDomainSpeed(float speed)
        {
            if (alphaTween != null)
            {
                // Negative speeds clamp to a time scale of 0. For example, speed -0.5 gives
                // timeScale 0 and pauses both tweens, while 0.5 gives timeScale 0.5 and resumes
                // them. meshDrawTween is not touched here.
                alphaTween.timeScale = Mathf.Max(0f, speed);
            }
            if (meshColorTween != null)
            {
                meshColorTween.timeScale = Mathf.Max(0f, speed);
            }

            if (speed <= 0f)
            {
                alphaTween?.Pause();
                meshColorTween?.Pause();
                return;
            }

            alphaTween?.Play();
            meshColorTween?.Play();
        }

        private bool PlaySR(Core core, float decayDuration)
        {
            if (core.RootRenderer is not SpriteRenderer)
            {
                return false;
            }

            spriteRenderer.enabled = true;
            Movement movement = core.GetCoreComponent<Movement>();
            spriteRenderer.sprite = POBAssetsUtilities.GetAppropriateSprite(core);
            transform.localScale = core.transform.localScale;
            // Places the copy at the configured offset relative to the Core, through Movement's
            // point lookup.
            transform.position = movement.FindRelativePoint(config.OffSet);
            // Fades from the configured start color to clear over decayDuration, then returns this
            // object to the pool.
            MaterialUtilities.StartColorTween(ref alphaTween, spriteRenderer, core.RootPropBlock, ShaderID.BaseColor, config.AfterImageStartColor, Color.clear,
                decayDuration).SetEase(config.AfterImageEase).OnComplete(ReturnToPool);
            return true;
        }

        private bool PlayMR(Core core, float decayDuration)
        {
            if (core.RootRenderer is not MeshRenderer meshRenderer)
            {
                return false;
            }

            StopMeshTweens();

            var meshFilter = meshRenderer.GetComponent<MeshFilter>();
            var sourceMesh = meshFilter ? meshFilter.sharedMesh : null;
            // A missing or non-readable mesh, or no material copy, makes this path return false,
            // which leads Init to ReturnToPool.
            if (!sourceMesh || !sourceMesh.isReadable || !aiMaterial)
            {
                return false;
            }

            Movement movement = core.GetCoreComponent<Movement>();
            if (movement == null)
            {
                return false;
            }

            mesh = EnsureSnapshotMesh();
            // Fills the reused snapshot mesh from the source geometry.
            MeshSnapshotUtility.CopyReadableMesh(sourceMesh, mesh);

            matrix4X4 = meshRenderer.transform.localToWorldMatrix;

            // The offset's x is mirrored by facing and added straight to the matrix's translation
            // column in world units. For example, OffSet (0.2, 0.1, 0) with facing -1 moves the
            // image by (-0.2, 0.1, 0).
            Vector3 offset = config.OffSet;
            offset.x *= movement.FacingDirection;
            var column = matrix4X4.GetColumn(3);
            column.x += offset.x;
            column.y += offset.y;
            column.z += offset.z;
            matrix4X4.SetColumn(3, column);

            var meshMaterial = meshRenderer.sharedMaterial;
            Texture mainTex = meshMaterial && meshMaterial.HasProperty(ShaderID.MainTex)
                ? meshMaterial.GetTexture(ShaderID.MainTex)
                : null;

            aiMaterial.SetTexture(ShaderID.BaseTex, mainTex);
            aiMaterial.SetColor(ShaderID.BaseColor, config.AfterImageStartColor);

            // 绘制与透明度淡出共用衰减时长的 70%
            float fadeDuration = decayDuration * 0.7f;
            meshColorTween = aiMaterial.DOColor(Color.clear, ShaderID.BaseColor, fadeDuration);

            // Graphics.DrawMesh draws for a single frame, so this tween calls it on each update
            // until fadeDuration ends. Its completion, not the color tween's, returns the object
            // to the pool.
            meshDrawTween = GameplayClockBinding.Float(fadeDuration, 0f, fadeDuration, _ =>
            {
                Graphics.DrawMesh(mesh, matrix4X4, aiMaterial, gameObject.layer, null, 0, null, false, false);
            }, GameplayClock.For(core))
                .SetTarget(gameObject)
                .SetEase(config.AfterImageEase)
                .OnComplete(ReturnToPool);
            return true;
        }

        private Mesh EnsureSnapshotMesh()
        {
            // Created once per instance and kept across uses.
            if (!mesh)
            {
                mesh = new Mesh
                {
                    name = "EntityAfterImageSnapshotMesh"
                };
            }

            mesh.MarkDynamic();
            return mesh;
        }

        private void StopMeshTweens()
        {
            meshDrawTween?.Kill();
            meshDrawTween = null;

            meshColorTween?.Kill();
            meshColorTween = null;
        }

        private void ReturnToPool()
        {
            AssetsManager.ReturnObjectToPool(gameObject);
        }
    }
}
