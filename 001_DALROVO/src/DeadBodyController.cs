/*
 * Turns a killed entity's corpse into scattered body pieces. AddForce moves the controller to the
 * entity and resets each cached piece through the base PrepareFragmentBurst without restoring
 * their stored activation. It then picks which pieces show, places each at the entity with a
 * jittered depth, and pushes and spins it from the knock-back. It finishes with a zero lifetime
 * delay, so the base Update reclaims the corpse only through its fall check.
 */
using DALROVO.CoreSystem;
using DALROVO.AssetsSystem;
using DALROVO.Skill;

using UnityEngine;


namespace DALROVO
{
    public class DeadBodyController : PooledFragmentController
    {

        #region Serialized Fields

        /// <summary>
        /// Only these objects become pieces; children outside the list are never scanned.
        /// </summary>
        [SerializeField]
        [Tooltip("死亡后参与爆散的尸体碎片子物体；运行时会自动缓存初始状态并补齐缺失的 Rigidbody2D。")]
        private System.Collections.Generic.List<GameObject> bodys = new System.Collections.Generic.List<GameObject>();

        #endregion

        #region Variables

        /// <summary>
        /// Survives pool reuse, so the layer and shadow setup runs once per instance.
        /// </summary>
        private bool deadBodyVisualsInitialized;

        #endregion

        #region Overrides

        protected override System.Collections.Generic.IReadOnlyList<GameObject> ConfiguredPieces => bodys;
        /// <summary>
        /// With discovery off, the base neither scans children nor forces Dynamic bodies and solid
        /// colliders.
        /// </summary>
        protected override bool AutoDiscoverPieces => false;

        #endregion

        #region Behavior Methods

        public void AddForce(Core entityCore, KnockBackData knockBackData, CoreCompConfig config, ForceMode2D forceMode)
        {
            gameObject.SetActive(true);
            // PrepareFragmentBurst reads only the position and scale from this context.
            var burstContext = new FragmentBurstContext(
                entityCore.transform.position,
                entityCore.transform.localScale,
                entityCore.transform.position,
                new Vector2(knockBackData.Direction, 0f),
                knockBackData.Strength,
                0f);
            // False leaves activation alone because the loop below sets it per piece.
            PrepareFragmentBurst(burstContext, false);
            InitDeadBodyVisuals();

            foreach (var body in bodys)
            {
                if (!body) continue;

                // Bosses, friendly entities and single-piece corpses show every piece; otherwise
                // each piece needs a fresh roll above config.RandomValue, so 0.6 hides about 60%
                // of them.
                var bodyIsAcitve = entityCore.EntityType == EntityType.BossEnemy
                                  || entityCore.EntityType == EntityType.Friendly
                                  || PieceCount <= 1
                                  || Random.value > config.RandomValue;
                body.SetActive(bodyIsAcitve);

                if (bodyIsAcitve)
                {
                    var corpsePosition = entityCore.transform.position;
                    corpsePosition.z = GameplayRenderDepthPolicy.ResolveCorpseDepth(corpsePosition.z, Random.Range(-0.25f, 0.25f));
                    body.transform.position = corpsePosition;
                    // A lone piece gets no push.
                    var force = PieceCount <= 1
                        ? Vector2.zero
                        : ResolveCorpseForce(knockBackData.Angle, knockBackData.Strength, knockBackData.Direction, config);

                    var rb = GetFragmentRigidbody(body);

                    if (rb)
                    {
                        // Player corpses get no gravity.
                        rb.gravityScale = !entityCore.IsPlayer ? config.InitialGravity : 0f;
                        if (rb.sharedMaterial != config.PhysicsMaterial2DMat)
                        {
                            rb.sharedMaterial = config.PhysicsMaterial2DMat;
                        }
                        ApplyForceAndTorque(rb, force, forceMode, config.SpinImpulseRange, knockBackData.Direction);
                    }
                }
            }

            // Zero rather than negative, so the serialized cleanupDelay is ignored and timed
            // cleanup stays off.
            StartFragmentLifetime(0f);
        }

        private void InitDeadBodyVisuals()
        {
            if (deadBodyVisualsInitialized)
            {
                return;
            }

            deadBodyVisualsInitialized = true;

            foreach (var renderer in GetComponentsInChildren<Renderer>())
            {
                renderer.gameObject.layer = LayerMask.NameToLayer("Environment");
            }

            foreach (var body in bodys)
            {
                if (!body)
                {
                    continue;
                }

                var spriteRenderer = body.GetComponentInChildren<SpriteRenderer>();
                if (spriteRenderer)
                {
                    spriteRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                }
            }
        }
        #endregion

    }
}
