/*
 * Poses a set of mesh renderers for a falling strike effect from a few timing inputs. The pieces
 * are a glint before impact, a stroke that grows and then fades, burst rings and wings after
 * contact, and dust and rock chunks once landed. Draw keeps no timing of its own, so callers pass
 * progress, time since impact and time on the ground each frame. Every piece is tinted through one
 * shared MaterialPropertyBlock, and a piece whose alpha falls below the threshold is disabled.
 */
using UnityEngine;

namespace DALROVO.Projectiles
{
    public sealed class SkyfallStrikeShapes : MonoBehaviour
    {
        [SerializeField] MeshRenderer glint, strokeOuter, strokeCore, burstOuter, burstCore;
        [SerializeField] MeshRenderer[] wings, dust, chunks;
        MaterialPropertyBlock properties;
        /// <summary>
        /// Both values report the enable states left by the last Draw or Hide.
        /// </summary>
        internal bool StrokeVisible => strokeCore && strokeCore.enabled;
        internal bool GroundVisible => dust != null && System.Array.Exists(dust, r => r && r.enabled);

        public void Draw(Vector3 tip, Vector3 contact, float progress,
            float after, bool landed, float groundAge, float intensity)
        {
            intensity = Mathf.Clamp01(intensity);
            properties ??= new MaterialPropertyBlock();
            bool falling = progress < 1f && !landed;
            // The glint shows only while falling and in the first 28% of progress, and peaks at 1
            // when progress is 0.14.
            float glintAlpha = progress < .28f && falling ?
                Mathf.Sin(progress / .28f * Mathf.PI) : 0f;
            Pose(glint, contact + Vector3.up * 6.8f, new Vector3(.14f, .55f, 1f), 0f,
                new Color(1f, .78f, .65f, glintAlpha * intensity));

            // While falling, the stroke eases in between progress 0.24 and 0.62; after that it
            // decays with after, e.g. after = 0.02 gives e^-0.9 ≈ 0.41.
            float strike = falling ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.24f, .62f, progress)) :
                Mathf.Exp(-after * 45f);
            if (landed) strike *= Mathf.Exp(-groundAge * 55f);
            // After impact the thickness shrinks linearly and reaches 0 at after ≈ 0.083.
            float thickness = falling ? Mathf.Lerp(.35f, 1.1f, progress) :
                Mathf.Max(0f, 1f - after * 12f);
            Pose(strokeOuter, tip, new Vector3(1f, thickness, 1f), -2.5f,
                new Color(.95f, .025f, .07f, strike * intensity));
            Pose(strokeCore, tip, new Vector3(.8f, thickness, 1f), -1.5f,
                new Color(1f, .94f, .72f, strike * intensity));

            float age = landed ? groundAge : after;
            // The rings stay hidden until progress reaches 1 or the strike lands; the radius grows
            // from 0.45 at age 0 toward 1.8.
            float ring = progress >= 1f || landed ? Mathf.Exp(-age * 23f) : 0f;
            float radius = .45f + 1.35f * (1f - Mathf.Exp(-age * 38f));
            // On landing the rings are flattened and lifted by a fifth of the radius.
            var ringPosition = contact +
                (landed ? Vector3.up * radius * .2f : Vector3.zero);
            Pose(burstOuter, ringPosition, new Vector3(radius * 1.15f, radius *
                    (landed ? .28f : .65f), 1f), 0f,
                new Color(.86f, .045f, .025f, ring * intensity));
            Pose(burstCore, ringPosition, new Vector3(radius, radius *
                    (landed ? .22f : .45f), 1f), 0f,
                new Color(1f, .91f, .67f, Mathf.Exp(-age * 42f) * ring * intensity));

            if (wings != null)
            {
                for (int i = 0; i < wings.Length; i++)
                {
                    // Index 0 spreads left and every other index spreads right; a negative x scale
                    // mirrors the left wing.
                    float side = i == 0 ? -1f : 1f;
                    float expand = 1f - Mathf.Exp(-age * 17f);
                    float alpha = progress >= 1f || landed ? Mathf.Exp(-age * 18f) * intensity : 0f;
                    var color = landed ? new Color(.77f, .43f, .22f, alpha * .85f) :
                        new Color(.92f, .1f, .075f, alpha * .7f);
                    Pose(wings[i], contact + Vector3.right * side * expand * .4f,
                        new Vector3(side * (.25f + expand * .95f), .5f + expand * .75f, 1f),
                        side * (landed ? 0f : 18f), color);
                }
            }

            if (dust != null)
            {
                for (int i = 0; i < dust.Length; i++)
                {
                    // Dust pieces start in three staggered groups 0.012 s apart and alternate
                    // sides by index parity.
                    float dustAge = Mathf.Max(0f, groundAge - (i % 3) * .012f);
                    float side = (i & 1) == 0 ? -1f : 1f;
                    float expand = 1f - Mathf.Exp(-dustAge * (9f + i % 3));
                    // Alpha reaches full in about 0.015 s of ground age and fades to 0 at 0.7 s,
                    // scaled by 0.7.
                    float alpha = landed ? Mathf.Clamp01(dustAge * 65f) *
                        Mathf.Clamp01(1f - dustAge / .7f) * .7f * intensity : 0f;
                    float scale = .45f + expand * (1.5f + i % 3 * .35f);
                    var position = contact +
                        new Vector3(side * (.25f + expand * (1.7f + i * .2f)),
                            .06f + scale * .55f, -.1f);
                    Pose(dust[i], position, new Vector3(scale * 1.25f, scale, 1f),
                        side * (i * 19f + dustAge * 35f), new Color(.58f, .41f, .3f, alpha));
                }
            }

            if (chunks != null)
            {
                for (int i = 0; i < chunks.Length; i++)
                {
                    float side = (i & 1) == 0 ? -1f : 1f;
                    float chunkAge = groundAge, gravity = 7f + i % 3 * 1.4f;
                    // Height follows gravity·t − 18t², clamped at 0; for index 0 (gravity 7) it
                    // peaks near 0.68 at t ≈ 0.19 and is back at 0 by t ≈ 0.39.
                    var position = contact + new Vector3(side * (.15f + chunkAge * (3.2f + i % 4)),
                        Mathf.Max(0f, gravity * chunkAge - 18f * chunkAge * chunkAge), -.2f);
                    float scale = .25f + i % 3 * .13f;
                    float alpha = landed ? Mathf.Clamp01(1f - Mathf.InverseLerp(.3f, .65f, chunkAge)) * intensity : 0f;
                    // The spin stops growing once chunkAge reaches gravity/18, the moment the arc
                    // meets the ground.
                    Pose(chunks[i], position, Vector3.one * scale,
                        side * (i * 37f + Mathf.Min(chunkAge, gravity / 18f) * 450f),
                        new Color(.73f, .5f, .32f, alpha));
                }
            }
        }

        void Pose(MeshRenderer renderer, Vector3 position, Vector3 scale,
            float angle, Color color)
        {
            if (!renderer) return;
            // Hidden renderers skip the transform and tint updates.
            renderer.enabled = color.a > .004f;
            if (!renderer.enabled) return;
            renderer.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, 0f, angle));
            renderer.transform.localScale = scale;
            // SetPropertyBlock copies the block's values, so reusing one block still gives each
            // renderer its own tint.
            properties.SetColor("_Tint", color);
            renderer.SetPropertyBlock(properties);
        }

        /// <summary>
        /// The offsets stack the pieces against a base order: dust at −1, wings at 0, outer stroke
        /// and chunks at +1, core stroke and outer burst at +2, and glint and core burst at +3.
        /// </summary>
        public void SetSorting(int layer, int order)
        {
            Sort(glint, layer, order + 3);
            Sort(strokeOuter, layer, order + 1);
            Sort(strokeCore, layer, order + 2);
            Sort(burstOuter, layer, order + 2);
            Sort(burstCore, layer, order + 3);
            if (wings != null) foreach (var r in wings) Sort(r, layer, order);
            if (dust != null) foreach (var r in dust) Sort(r, layer, order - 1);
            if (chunks != null) foreach (var r in chunks) Sort(r, layer, order + 1);
        }

        static void Sort(Renderer renderer, int layer, int order)
        {
            if (!renderer) return;
            renderer.sortingLayerID = layer;
            renderer.sortingOrder = order;
        }

        public void Hide()
        {
            if (glint) glint.enabled = false;
            if (strokeOuter) strokeOuter.enabled = false;
            if (strokeCore) strokeCore.enabled = false;
            if (burstOuter) burstOuter.enabled = false;
            if (burstCore) burstCore.enabled = false;
            if (wings != null) foreach (var r in wings) if (r) r.enabled = false;
            if (dust != null) foreach (var r in dust) if (r) r.enabled = false;
            if (chunks != null) foreach (var r in chunks) if (r) r.enabled = false;
        }

        void OnDisable() => Hide();
    }
}
