/*
 * A trigger zone that reports balls entering it to the owning PachinkoGame. Awake makes sure a
 * trigger collider exists and finds a child sprite. Init must then be called to set the owner,
 * reward, jackpot flag and size, and to tint the sprite by reward tier. Each ball entry counts a
 * hit and calls the game's CheckScore with the reward, jackpot flag, this slot and the ball.
 */
using DALROVO;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace TALVOLIX
{
    [MovedFrom(true, null, "POB.Runtime")]
    public class PachinkoSlot : MonoBehaviour
    {
        private PachinkoGame game;
        private SpriteRenderer sprite;
        private Collider2D col;
        private int reward;
        private int slotHitCounts;
        private float slotWidths;
        private bool jackpot;
        private void Awake()
        {
            if (col is null)
            {
                col = gameObject.GetOrAddComponent<BoxCollider2D>();
            }
            // Making the collider a trigger lets balls pass into the slot and raise
            // OnTriggerEnter2D instead of bouncing off it.
            col.isTrigger = true;

            if (sprite is null)
            {
                sprite = GetComponentInChildren<SpriteRenderer>();
            }
        }
        public void Init(PachinkoGame owner, int rewardValue, float targetWidth, float slotHeight, float ballRadius, 
            Color lowRewardColor, Color highRewardColor, int minReward, int maxReward, int rewardStep, bool isJackpot, Color jackpotColor)
        {
            game = owner;
            reward = rewardValue;
            jackpot = isJackpot;
            slotHitCounts = 0;
            slotWidths = targetWidth;

            // The height is shortened by 0.3 ball radius; for example, slotHeight 1 and ballRadius
            // 0.5 give a height of 0.85.
            transform.localScale = new Vector2(targetWidth, slotHeight - (ballRadius * 0.3f));

            // Without a child sprite the slot is still sized and scores, but no tint is applied.
            if (sprite == null)
            {
                return;
            }
            UpdateColor(rewardValue, minReward, maxReward, rewardStep, lowRewardColor, highRewardColor, isJackpot, jackpotColor);
        }
        private void UpdateColor(int rewardValue, int minReward, int maxReward, int rewardStep, Color lowRewardColor, Color highRewardColor, bool isJackpot, Color jackpotColor)
        {
            if (isJackpot)
            {
                sprite.color = jackpotColor;
                return;
            }

            // rewardStep must be nonzero, because this is integer division. For example, min 10,
            // max 100, step 10 and reward 40 give tier 3 and maxTier 9, so t = (3/9)^0.7 ≈ 0.46.
            var tier = Mathf.Max(0, (rewardValue - minReward) / rewardStep);
            var maxTier = Mathf.Max(1, (maxReward - minReward) / rewardStep);
            var t = Mathf.Pow((float)tier / maxTier, 0.7f);
            t = Mathf.Clamp01(t);

            // The low colour is darkened and the high colour brightened, and each keeps its
            // original alpha so the scaling does not change transparency.
            var lowColor = lowRewardColor * 0.85f;
            lowColor.a = lowRewardColor.a;
            var highColor = highRewardColor * 1.25f;
            highColor.a = highRewardColor.a;
            sprite.color = Color.Lerp(lowColor, highColor, t);
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            var ball = other.GetComponent<PachinkoBall>();
            // Colliders without a PachinkoBall component are ignored.
            if (!ball)
            {
                return;
            }
            slotHitCounts++;
            game.CheckScore(reward, jackpot, this, ball);
        }
    }
}
