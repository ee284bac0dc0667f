/*
 * Raises a hazard line with the active raid's hazard state and deals true damage to the player
 * once per elapsed second while the player is below it. Each frame it reads the state from the
 * runtime service at the current raid time, sets its own Y to the computed height, and shows a
 * flat tinted sprite. When the feature is off, no service exists, or no hazard state is returned,
 * it hides the sprite and does nothing else.
 */
using DALROVO.CoreSystem;
using DALROVO.Utilities.Interfaces;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Extraction
{
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class ExtractionRisingHazard : MonoBehaviour
    {
        private IGameplayClock clock;

        [SerializeField] float visualWidth = 80f;
        [SerializeField] float visualHeight = 3f;
        [SerializeField] Color visualColor = new Color(0.2f, 0.55f, 0.9f, 0.45f);

        /// <summary>
        /// Last whole elapsed second that applied damage; starting at -1 lets second 0 apply
        /// damage.
        /// </summary>
        private int lastDamageTickElapsedSecond = -1;
        private SpriteRenderer visualRenderer;
        /// <summary>
        /// Shared by all instances and rebuilt only when the cached sprite is missing or destroyed.
        /// </summary>
        private static Sprite placeholderSprite;
        private static readonly object DamageSource = "ExtractionRisingHazard";

        /// <summary>上升跟随游戏时间：玩家使用暂停时冻结，非战斗推进时继续。</summary>
        private IGameplayClock Clock => clock ??= GameplayClock.For(TimeDomain.Environment);

        public float CurrentHeight { get; private set; }

        private static Sprite PlaceholderSprite
        {
            get
            {
                if (placeholderSprite)
                {
                    return placeholderSprite;
                }

                // A one-pixel sprite at 100 pixels per unit is 0.01 world units across. Awake
                // therefore scales it by 100 times the wanted size: width 80 becomes scale 8000,
                // which is 80 units.
                return placeholderSprite = Sprite.Create(
                    Texture2D.whiteTexture,
                    new Rect(0, 0, 1, 1),
                    new Vector2(0.5f, 0.5f),
                    100f);
            }
        }

        private void Awake()
        {
            GameObject visual = new GameObject("Visual");
            visual.transform.SetParent(transform, false);

            SpriteRenderer sr = visual.AddComponent<SpriteRenderer>();
            visualRenderer = sr;
            // Hidden until Update finds a hazard state.
            visualRenderer.enabled = false;
            sr.sprite = PlaceholderSprite;
            sr.color = visualColor;

            visual.transform.localScale = new Vector3(visualWidth * 100f, visualHeight * 100f, 1f);
        }

        private void Update()
        {
            if (!ExtractionFeatureSwitch.Enabled ||
                !ExtractionRuntimeContext.TryGetService(out ExtractionRuntimeService service) ||
                !service.TryGetActiveRaidHazardState(
                    service.CurrentRaidUnixSeconds,
                    out ExtractionRisingHazardState state))
            {
                HideVisual();
                return;
            }

            CurrentHeight = ExtractionRisingHazardService.GetCurrentHeight(
                state.ElapsedSeconds,
                state.DurationSeconds,
                state.StartY,
                state.RiseRate);

            Vector3 worldPos = transform.position;
            worldPos.y = CurrentHeight;
            transform.position = worldPos;

            visualRenderer.enabled = true;

            // Damage applies at most once per ElapsedSeconds value, so many frames within the same
            // second deal damage once. A value that goes back does nothing until it passes the
            // last one.
            if (state.ElapsedSeconds <= lastDamageTickElapsedSecond)
            {
                return;
            }

            lastDamageTickElapsedSecond = state.ElapsedSeconds;
            TryApplyDamageToPlayer(state.DamagePerSecond);
        }

        private void OnDisable()
        {
            HideVisual();
        }

        private void HideVisual()
        {
            if (visualRenderer)
            {
                visualRenderer.enabled = false;
            }
        }

        /// <summary>
        /// Skips when there is no player, the player is not submerged at the current height, or no
        /// core or damage receiver is found.
        /// </summary>
        private void TryApplyDamageToPlayer(float damagePerSecond)
        {
            Player player = Player.Instance;
            if (!player)
            {
                return;
            }

            if (!ExtractionRisingHazardService.IsSubmerged(player.transform.position.y, CurrentHeight))
            {
                return;
            }

            Core core = player.Core;
            if (!core)
            {
                return;
            }

            if (!core.TryGetCoreComponent(out DamageReceiver receiver) || receiver == null)
            {
                return;
            }

            DamageData damageData = new DamageData(
                DamageSource,
                null,
                core,
                DamageType.True,
                damagePerSecond,
                0f,
                0f,
                0f,
                null,
                0f,
                0f,
                true,
                false);
            receiver.Damage(damageData);
        }
    }
}
