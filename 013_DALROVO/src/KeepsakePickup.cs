/*
 * When its panel completes, gathers every non-null keepsake from all keepsake infos in the current
 * dialogue config, picks one at random and shows its icon on the holo sprite with a flip. The flip
 * squashes the sprite to zero height and then expands it again. The tween is kept so that a new
 * flip or disabling the pickup kills the previous one.
 */
using System.Collections.Generic;
using DG.Tweening;
using DALROVO.CoreSystem;
using DALROVO.Item;
using UnityEngine;
using Random = UnityEngine.Random;

namespace DALROVO
{
    /// <summary>
    /// Pickup that shows a random keepsake from the dialogue config with a flip animation
    /// once its panel completes.
    /// </summary>
    public class KeepsakePickup : PanelPickup
    {
        private DG.Tweening.Tween scaleTween;
        /// <summary>
        /// A reused buffer, cleared on each completion so entries from earlier calls do not carry
        /// over.
        /// </summary>
        private readonly List<KeepsakeDataSO> keepsakeEntries = new();

        protected override void OnDisable()
        {
            base.OnDisable();

            scaleTween?.Kill();
            scaleTween = null;
        }

        protected override void OnComplete()
        {
            // Without a holo sprite or any keepsake infos, nothing changes.
            if (!holoSprite || ConfigInitSingleton<DialogueConfig>.Current?.KeepsakeInfos == null)
            {
                return;
            }

            keepsakeEntries.Clear();
            foreach (var info in ConfigInitSingleton<DialogueConfig>.Current.KeepsakeInfos)
            {
                if (info.KeepsakeEntries != null)
                {
                    for (var i = 0; i < info.KeepsakeEntries.Length; i++)
                    {
                        if (info.KeepsakeEntries[i])
                        {
                            keepsakeEntries.Add(info.KeepsakeEntries[i]);
                        }
                    }
                }
            }

            if (keepsakeEntries.Count == 0)
            {
                return;
            }

            // The integer Random.Range excludes its upper bound. Example: with 4 entries, the
            // index is between 0 and 3.
            var selectedKeepsake = keepsakeEntries[Random.Range(0, keepsakeEntries.Count)];

            // The icon is set at once and again at the flip's midpoint, when the sprite is flat.
            holoSprite.sprite = selectedKeepsake.Icon;
            // Killing the old tween first stops two flips from fighting over the same scale.
            scaleTween?.Kill();
            scaleTween = DOTween.Sequence()
                .Append(holoSprite.transform.DOScaleY(0f, 0.25f))
                .AppendCallback(() =>
                {
                    // The sprite can be destroyed during the quarter-second shrink, so it is
                    // checked inside the callback.
                    if (holoSprite)
                    {
                        holoSprite.sprite = selectedKeepsake.Icon;
                    }
                })
                .Append(holoSprite.transform.DOScaleY(1f, 0.25f));
        }
    }
}
