/*
 * Layers procedural position and rotation shake onto one transform, mixing any number of shakes
 * that run at the same time. Init records the target's rest local pose and picks a gameplay clock:
 * the one for the Core found up the hierarchy, otherwise the Environment domain clock. Play remaps
 * the requested strength through the config ranges, takes a pooled Playing record and re-enables
 * the component. LateUpdate advances every record, sums their Perlin noise offsets weighted
 * against the strongest shake, clamps the sum and writes it over the rest pose, then disables
 * itself once nothing is left. Init is expected to run before the first Play, because LateUpdate
 * writes to the transform it records.
 */
using System.Collections.Generic;
using DALROVO.CoreSystem;
using UnityEngine;

namespace TALVOLIX
{
    /// <summary>保缓慢震动过渡更新
    /// Update<- LateUpdate
    /// </summary>
    public class ShakeMixer : MonoBehaviour
    {
        /// <summary>
        /// Re-read from the singleton on every access, so a swapped Current config takes effect on
        /// the next Play or frame.
        /// </summary>
        static ModelShakeConfig config => DALROVO.ConfigLoadSingleton<ModelShakeConfig>.Current;
        Transform  target;
        /// <summary>
        /// Rest pose captured in Init; every frame writes basePos plus the offset, so offsets never
        /// accumulate, and any other motion of the target after Init is overwritten.
        /// </summary>
        Vector3    basePos;
        Quaternion baseRot;
        IGameplayClock ownerClock;

#region 对象池
        /// <summary>
        /// One running shake; t is elapsed seconds in its own time mode, and seed selects its rows
        /// in the Perlin field.
        /// </summary>
        private class Playing
        {
            public ModelShakePreset preset;
            public float            t;
            public float            intensity;
            public int              seed;
            public Vector2          dir;
            public TimeMode         timeMode;
        }

        private readonly List<Playing>     active = new();
        /// <summary>
        /// Static, so all ShakeMixer instances share the spare records.
        /// </summary>
        private static readonly Stack<Playing> pool   = new();

        static Playing Get()
        {
            if (pool.Count > 0) return pool.Pop();
            return new Playing();
        }

        /// <summary>
        /// Seed is not cleared here because Play always overwrites it.
        /// </summary>
        static void Recycle(Playing p)
        {
            p.preset   = null;
            p.t        = 0;
            p.intensity = 0;
            p.dir      = Vector2.zero;
            p.timeMode = TimeMode.Unscaled;
            pool.Push(p);
        }

        public ShakeMixer Init(Transform targetTx)
        {
            // A null or destroyed argument falls back to this component's own transform.
            target  = targetTx ? targetTx : transform;
            basePos = target.localPosition;
            baseRot = target.localRotation;

            var core = target.GetComponentInParent<DALROVO.CoreSystem.Core>();
            ownerClock = core ? DALROVO.CoreSystem.GameplayClock.For(core) : DALROVO.CoreSystem.GameplayClock.For(DALROVO.CoreSystem.TimeDomain.Environment);
            return this;
        }
        #endregion

        #region PlayShakeRequest
        /// <summary>启用一个抖动动画,系数异型,方向支持</summary>
        public void Play(ModelShakePreset preset, bool isAerial,float intensity, Vector2 dir)
        {
            Play(preset, isAerial, intensity, dir, 1f);
        }

        public void Play(ModelShakePreset preset, bool isAerial,float intensity, Vector2 dir, float presentationMultiplier)
        {
            // A null preset falls back to the config's air or ground preset.
            var  preset1     = preset ? preset : (isAerial ? config.AirPreset : config.GroundPreset);
            // A negative multiplier counts as zero, so mapped becomes 0 and the request is
            // dropped.
            float mapped = MapToRange(intensity) * Mathf.Max(0f, presentationMultiplier);
            // Only strictly positive intensities are stored, so the strongest intensity in
            // LateUpdate is above zero and the weight division is defined.
            if (mapped <= 0f) return;

            if (!enabled && active.Count == 0)
                enabled = true;

            var playing = Get();
            playing.preset    = preset1;
            playing.t         = 0f;
            playing.intensity = mapped;
            // Random.Range with ints excludes the upper bound, giving 0..9999; separate seeds keep
            // concurrent shakes out of lockstep.
            playing.seed      = Random.Range(0, 10000);
            playing.dir       = dir;
            playing.timeMode  = preset1.TimeMode;
            active.Add(playing);
        }

        static float MapToRange(float strength)
        {
            var inMin  = config.StrengthInputRange.Min;
            var inMax  = config.StrengthInputRange.Max;
            var outMin = config.StrengthOutputRange.Min;
            var outMax = config.StrengthOutputRange.Max;
            // Linear remap, then clamp; with input 0..100 and output 0.2..1, strength 50 gives 0.2
            // + 0.5 * 0.8 = 0.6, and 150 gives 1.8, clamped to 1.
            return Mathf.Clamp(outMin + (strength - inMin) / (inMax - inMin) * (outMax - outMin), outMin, outMax);
        }
        #endregion

        #region 核心抖动逻辑
        private void LateUpdate()
        {
            // Switching off stops the per-frame cost, and OnDisable then restores the rest pose.
            if (active.Count == 0)
            {
                enabled = false;
                return;
            }

            // Covers the case where Init never ran and no clock was stored.
            var gameClock = ownerClock ?? DALROVO.CoreSystem.GameplayClock.For(DALROVO.CoreSystem.TimeDomain.Environment);
            float unscaledNow = gameClock.Now;
            float unscaledTime = Time.unscaledTime;
            float unscaledDt = Mathf.Max(0f, gameClock.DeltaTime);
            float unscaledDeltaTime = Time.unscaledDeltaTime;

            // 动态最大强度（支撑优雅衰减）
            float currentMax = 0f;
            // The maximum includes shakes that expire later this frame.
            foreach (var p in active)
                if (p.intensity > currentMax) currentMax = p.intensity;

            Vector3 totalPos = Vector3.zero;
            Vector3 totalRot = Vector3.zero;

            // Walks backwards so RemoveAt does not skip the next element.
            for (int i = active.Count - 1; i >= 0; i--)
            {
                var p = active[i];
                // Unscaled shakes use Unity's unscaled time; every other mode follows the gameplay
                // clock.
                float dt = p.timeMode == TimeMode.Unscaled ? unscaledDeltaTime : unscaledDt;
                float timeNow = p.timeMode == TimeMode.Unscaled ? unscaledTime : unscaledNow;

                p.t += dt;
                var progress = p.t / p.preset.Duration;

                if (progress >= 1f)
                {
                    active.RemoveAt(i);
                    Recycle(p);
                    continue;
                }

                float envelope = p.preset.Amplitude.Evaluate(progress);
                float freq = p.preset.Frequency.Evaluate(progress);

                // PerlinNoise is remapped from about 0..1 to -1..1; the +17 and +37 row offsets
                // decorrelate the three axes.
                float nx = Mathf.PerlinNoise(p.seed, timeNow * freq) * 2f - 1f;
                float ny = Mathf.PerlinNoise(p.seed + 17, timeNow * freq) * 2f - 1f;
                float nz = Mathf.PerlinNoise(p.seed + 37, timeNow * freq) * 2f - 1f;
                var noise = new Vector3(nx, ny, nz);

                // 纯优雅衰减：用主控强度做支点（伪代码规则：weight = (intensity / maxIntensity)^POWER）
                float weight = Mathf.Pow(p.intensity / currentMax, config.DominancePower);
                float scale = envelope * weight * p.intensity;

                totalPos += Vector3.Scale(noise, p.preset.PositionStrength) * scale;
                totalRot += Vector3.Scale(noise, p.preset.RotationStrength) * scale;
                // A non-zero dir adds a steady bias of length 0.4 along it, read in the parent's
                // XY plane and converted into the target's local space.
                if (p.dir != Vector2.zero)
                {
                    Vector3 worldDir = target.parent
                        ? target.parent.TransformDirection(new Vector3(p.dir.x, p.dir.y, 0))
                        : new Vector3(p.dir.x, p.dir.y, 0);

                    Vector3 localDir = target.InverseTransformDirection(worldDir);

                    // 方向驱动：主抖动方向（沿 dir）>> 副抖动（杂乱）
                    Vector3 asymmetricNoise = localDir.normalized * 0.4f; // 注入方向
                    Vector3 directionalPos  = Vector3.Scale(asymmetricNoise, p.preset.PositionStrength) * scale;

                    totalPos += directionalPos;
                }
            }

            // Caps the combined offset so stacked shakes cannot exceed the configured limits.
            totalPos = Vector3.ClampMagnitude(totalPos, config.MaxPosMagnitude);
            totalRot = Vector3.ClampMagnitude(totalRot, config.MaxRotMagnitude);

            target.localPosition = basePos + totalPos;
            target.localRotation = baseRot * Quaternion.Euler(totalRot);
        }

        /// <summary>
        /// Also runs when LateUpdate disables the component, leaving the target at its rest pose
        /// and returning all records to the shared pool.
        /// </summary>
        private void OnDisable()
        {
            if (target)
            {
                target.localPosition = basePos;
                target.localRotation = baseRot;
            }

            foreach (var a in active)
                Recycle(a);

            active.Clear();
        }
#endregion
    }
}
