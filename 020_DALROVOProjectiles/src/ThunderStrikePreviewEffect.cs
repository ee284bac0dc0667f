/*
 * Plays a short, pooled lightning-strike effect on 17 LineRenderers. Begin seeds and prepares the
 * lines, and Advance ages the effect on the environment clock, rebuilding the jagged paths with a
 * new seed every .025 s. Draw turns age into each line's width, alpha and visibility. When the
 * duration runs out, Advance hides every line and returns false, and Update then hands the object
 * back to the pool.
 */
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using DALROVO.Utilities;
using UnityEngine;

namespace DALROVO.Projectiles
{
    public sealed class ThunderStrikePreviewEffect : MonoBehaviour
    {
        /// <summary>
        /// Line roles by index: 0 copies the trunk, 1 is the trunk, 2–3 flank it, 4–8 branch off
        /// it, 9–14 radiate from the base, and 15–16 are rings. With 33 points, the last index is
        /// 32, which is the divisor Rebuild and Draw use.
        /// </summary>
        public const int LineCount = 17;
        public const int PointCount = 33;
        [SerializeField] private LineRenderer[] lines;
        [SerializeField, Min(.5f)] private float height = 7;
        [SerializeField, Min(.1f)] private float duration = .62f;

        private readonly Vector3[][] points = new Vector3[LineCount][];
        private MaterialPropertyBlock properties;
        private IGameplayClock clock;
        private float age, refresh;
        private int seed, generation;
        private bool playing;
        internal float Age => age;
        internal bool Playing => playing;

        private void Awake()
        {
            clock ??= GameplayClock.For(TimeDomain.Environment);
        }

        private void OnEnable()
        {
            // The seed mixes the instance ID with a per-enable counter, so each pooled reuse draws
            // a different bolt.
            Begin(GetInstanceID() * 397 + ++generation, SettingPanel.VFXIntensity);
        }

        private void Update()
        {
            clock ??= GameplayClock.For(TimeDomain.Environment);
            if (!Advance(clock.DeltaTime, SettingPanel.VFXIntensity))
            {
                AssetsManager.ReturnObjectToPool(gameObject, false, false);
            }
        }

        private void OnDisable()
        {
            playing = false;
            Hide();
        }

        internal void Begin(int randomSeed, float intensity = 1)
        {
            seed = randomSeed;
            age = refresh = 0;
            // The effect plays only with exactly 17 assigned lines; a null entry stops playback
            // and hides the rest.
            playing = lines != null && lines.Length == LineCount;
            if (!playing) return;
            properties ??= new MaterialPropertyBlock();
            for (int i = 0; i < LineCount; i++)
            {
                if (!lines[i]) { playing = false; Hide(); return; }
                points[i] ??= new Vector3[PointCount];
                lines[i].GetPropertyBlock(properties);
                properties.SetFloat("_StartJunctionOpacity", i >= 4 ? 1 : 0);
                properties.SetFloat("_EndJunctionOpacity", i < 4 || i >= 15 ? 1 : 0);
                lines[i].SetPropertyBlock(properties);
            }
            Rebuild();
            Draw(intensity);
        }

        internal bool Advance(float deltaTime, float intensity = 1)
        {
            if (!playing) return false;
            // A zero, negative or NaN step keeps the effect alive without aging it.
            if (deltaTime <= 0 || float.IsNaN(deltaTime)) return true;
            age += deltaTime;
            // Duration is floored at .1 s, the same floor Draw uses for progress.
            if (age >= Mathf.Max(.1f, duration))
            {
                playing = false; Hide(); return false;
            }
            refresh += deltaTime;
            // The modulo keeps leftover time, e.g. a refresh of .03 rebuilds and carries .005
            // forward; there is at most one rebuild per frame.
            if (refresh >= .025f) { refresh %= .025f; seed += 113; Rebuild(); }
            Draw(intensity);
            return true;
        }

        private void Rebuild()
        {
            float h = Mathf.Max(.5f, height);
            LightningArcPathUtility.Fill(points[1], new Vector3(.18f, h), Vector3.zero, .045f, seed);
            System.Array.Copy(points[1], points[0], PointCount);
            for (int i = 2; i < 4; i++)
            {
                float side = i == 2 ? -1 : 1;
                for (int point = 0; point < PointCount; point++)
                {
                    float p = point / 32f;
                    points[i][point] = points[1][point] + Vector3.right * (side *
                        Mathf.Sin(p * Mathf.PI) * (.12f + .07f * Mathf.Sin(p * 39f + seed)));
                }
            }
            for (int i = 4; i < 9; i++)
            {
                int source = 5 + (i - 4) * 4;
                float side = (i & 1) == 0 ? -1 : 1;
                Vector3 start = points[1][source];
                Vector3 end = start + new Vector3(side * (.5f + i % 3 * .2f), -.75f);
                LightningArcPathUtility.Fill(points[i], start, end, .08f, seed + i * 37);
            }
            // Six spokes 60° apart, offset by .2 rad, end on a flattened ellipse of 1.35 by .28.
            for (int i = 9; i < 15; i++)
            {
                float angle = (i - 9) * Mathf.PI / 3f + .2f;
                Vector3 end = new Vector3(Mathf.Cos(angle) * 1.35f, Mathf.Sin(angle) * .28f);
                LightningArcPathUtility.Fill(points[i], Vector3.zero, end, .05f, seed + i * 53);
            }
        }

        private void Draw(float intensity)
        {
            intensity = Mathf.Clamp01(intensity);
            // progress runs from 0 to 1 over the duration. envelope stays 1 until progress reaches
            // .12 and then eases to 0. charge sums Pulse calls at 0, .12 and .27 s, and shared
            // never drops below 15% of the envelope.
            float progress = Mathf.Clamp01(age / Mathf.Max(.1f, duration));
            float envelope = 1 - Mathf.SmoothStep(0, 1,
                Mathf.InverseLerp(.12f, 1, progress));
            float charge = Mathf.Clamp01(LightningArcDischargeUtility.Pulse(age, 0, .055f) +
                .65f * LightningArcDischargeUtility.Pulse(age, .12f, .04f) +
                .3f * LightningArcDischargeUtility.Pulse(age, .27f, .025f));
            float shared = envelope * (.15f + .85f * charge);
            for (int i = 0; i < LineCount; i++)
            {
                // Trunk lines use shared; branches also fade with 1 - progress; spokes and rings
                // decay with age at rates 6 and 8.
                float width = i < 4 ? shared : i < 9 ? shared * (1 - progress) :
                    envelope * Mathf.Exp(-age * (i < 15 ? 6f : 8f));
                if (i >= 15)
                {
                    // Ring 16 starts .04 s after ring 15. Each ring's radius grows toward 1.65 at
                    // rate 17 and is squashed to 19% vertically, and point 32 lands on angle 2π,
                    // which closes the ring.
                    float local = Mathf.Max(0, age - (i - 15) * .04f);
                    float burst = 1.65f * (1 - Mathf.Exp(-local * 17f));
                    for (int point = 0; point < PointCount; point++)
                    {
                        float a = point * Mathf.PI * 2 / 32;
                        points[i][point] = new Vector3(Mathf.Cos(a) * burst, Mathf.Sin(a) * burst * .19f);
                    }
                    if (local <= 0) width = 0;
                }
                var line = lines[i];
                width *= intensity;
                // Lines with a width of .005 or less are disabled and skipped.
                line.enabled = width > .005f;
                if (!line.enabled) continue;
                line.positionCount = PointCount;
                line.SetPositions(points[i]);
                var color = new Color(.12f, .6f, 1, width * (i == 0 ? .55f : 1));
                line.startColor = line.endColor = color;
                line.widthMultiplier = (i switch { 0 => .75f, 1 => .2f, _ when i < 4 => .05f,
                    _ when i < 9 => .04f, _ when i < 15 => .065f,
                    15 => .12f, _ => .06f }) * Mathf.Lerp(.4f, 1f, width);
            }
        }

        private void Hide()
        {
            // A missing array and null entries are tolerated, and setting positionCount to 0 drops
            // stale points.
            if (lines == null) return;
            foreach (var line in lines)
            {
                if (!line) continue;
                line.enabled = false;
                line.positionCount = 0;
            }
        }
    }
}
