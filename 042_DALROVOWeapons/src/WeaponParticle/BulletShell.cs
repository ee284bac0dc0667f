/*
 * Runs a pooled ejected shell casing. Awake sets up the sprite renderer and a 2D rigidbody once;
 * each OnEnable, which runs on every spawn from the pool, gives the shell a random sideways
 * impulse, spin and depth offset and makes it fully visible. The first collision plays an impact
 * sound, then after a delay the shell fades out and returns itself to the pool.
 */
using DG.Tweening;
using DALROVO.AssetsSystem;
using DALROVO.Utilities;
using UnityEngine;
using DALROVO;

namespace DALROVO.Weapons.WeaponParticle
{
    public class BulletShell : MonoBehaviour
    {
        /// <summary>
        /// The x part is scaled by a random factor in [-1, 1] per spawn; the y part is used as is.
        /// </summary>
        [SerializeField] private Vector2 ejectForce;
        /// <summary>
        /// Minimum and maximum starting spin.
        /// </summary>
        [SerializeField] private Vector2 angularRange;
        /// <summary>
        /// Minimum and maximum push toward negative z per spawn.
        /// </summary>
        [SerializeField] private Vector2 zRange;
        [SerializeField] private AudioInfo impactSound;
        [SerializeField] private SpriteRenderer render;

        private Rigidbody2D rb;
        private bool isTriggered;
        /// <summary>
        /// Per-shell block, so fading one shell leaves the shared material untouched.
        /// </summary>
        private MaterialPropertyBlock block;
        private static POBPrefabConfig prefabConfig => POBAssets.PrefabConfig;

        private void Awake()
        {
            Init();
        }

        private Tweener fadeTween;
        private void Init()
        {
            block = new MaterialPropertyBlock();

            gameObject.layer = LayerMask.NameToLayer(POBLayer.Environment.ToString());

            render.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;

            render.sharedMaterial = prefabConfig.GenericMaterial;

            // Gravity 5, mass 0.1 and the bounce material make the shell drop fast and bounce.
            rb = gameObject.GetOrAddComponent<Rigidbody2D>();

            rb.gravityScale = 5;

            rb.mass = 0.1f;

            rb.sharedMaterial = prefabConfig.BouncePhysicsMaterial2D;
        }

        private void OnEnable()
        {
            // Reset for reuse, so a pooled shell reacts to its first collision again.
            isTriggered = false;

            // 弹射力的初始化计算
            var force = ejectForce;

            // E.g. ejectForce (4, 6) becomes anything from (-4, 6) to (4, 6).
            force.x *= UnityEngine.Random.Range(-1f, 1f);

            // 弹射方向的偏移值和自旋力
            transform.position += Vector3.back * UnityEngine.Random.Range(zRange.x, zRange.y);

            rb.AddForce(force, ForceMode2D.Impulse);

            rb.angularVelocity = UnityEngine.Random.Range(angularRange.x, angularRange.y);

            // Restores full visibility after a previous use faded the shell to 0.
            render.UpdateFloatProperty(block, ShaderID.Fade, 1);
        }

        private void OnCollisionEnter2D(Collision2D collision)
        {
            // Only the first collision plays a sound and starts the fade.
            if (isTriggered)
                return;

            // 落到地上的音效
            isTriggered = true;

            BaseEvent<SFXEvent, AudioInfo>.Trigger(impactSound);

            //弹壳落地后的范围消失
            MaterialUtilities.StartFloatTween(ref fadeTween, render, block, ShaderID.Fade, 1, 0, 0.5f, false, false, false)
                .SetDelay(1.5f)
                .OnComplete(() =>
                {
                    // The shell returns to the pool about 2 s after first impact: a 1.5 s delay,
                    // then a 0.5 s fade.
                    AssetsManager.ReturnObjectToPool(gameObject);
                });
        }
    }
}
