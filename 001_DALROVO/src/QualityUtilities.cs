/*
 * Picks a recommended quality level from the machine's hardware and applies a quality level by
 * index. RecommendQuality sums small scores for graphics tier, shader level, video memory,
 * processor and system memory, then maps the total onto five bands. A GPU judged integrated forces
 * the lowest level instead. Each score helper reads SystemInfo or Graphics and buckets the value
 * into 0 to 3.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace DALROVO
{
    public static class QualityUtilities
    {
        private static UniversalRenderPipelineAsset currentPipelineAsset;

        /// <summary>
        /// Sets the quality level of the game by adjusting the quality settings.
        /// </summary>
        public static void SetQuality(int qualityLevel)
        {
            // The true argument asks Unity to also apply expensive changes, such as anti-aliasing,
            // when switching to the level.
            QualitySettings.SetQualityLevel(qualityLevel, true);
        }

        public static QualityLevel RecommendQuality()
        {
            int tier = TierScore();
            int shader = ShaderScore();
            int vram = VramScore();
            int cpu = CpuScore();
            int ram = RamScore();

            // Tier counts double, so the total ranges from 0 to 18: tier 3 gives 6, and each of
            // the four other scores adds at most 3.
            int combinedScore = (tier * 2) + shader + vram + cpu + ram;

            // This is checked after scoring, so an integrated GPU returns Low even when the total
            // would reach Ultra.
            if (IsIntegratedGpu())
                return QualityLevel.Low;

            // Example: Tier2 (4) + shader level 50 (3) + 4000 MB VRAM (2) + 6 cores at 2500 MHz
            // (2) + 8000 MB RAM (2) = 13, which lands in VeryHigh; 16 or more gives Ultra.
            return combinedScore switch
            {
                <= 4 => QualityLevel.Low,
                <= 8 => QualityLevel.Medium,
                <= 12 => QualityLevel.High,
                <= 15 => QualityLevel.VeryHigh,
                _ => QualityLevel.Ultra
            };
        }

        private static int TierScore()
            => UnityEngine.Graphics.activeTier switch
            {
                GraphicsTier.Tier1 => 1,
                GraphicsTier.Tier2 => 2,
                GraphicsTier.Tier3 => 3,
                _ => 0
            };

        private static int ShaderScore()
        {
            int level = SystemInfo.graphicsShaderLevel;
            return level switch
            {
                >= 50 => 3,
                >= 40 => 2,
                >= 30 => 1,
                _ => 0
            };
        }

        private static int VramScore()
        {
            int vramMB = SystemInfo.graphicsMemorySize;
            return vramMB switch
            {
                >= 7500 => 3,  // High-end VRAM
                >= 3500 => 2,  // Mid-range VRAM
                >= 1500 => 1,  // Entry-level VRAM
                _ => 0
            };
        }

        private static int CpuScore()
        {
            int cores = SystemInfo.processorCount;
            int freq = SystemInfo.processorFrequency;
            // Core count and frequency must both pass each rung, so 8 cores at 2000 MHz score only
            // 1.
            if (cores >= 8 && freq >= 2900) return 3;
            if (cores >= 6 && freq >= 2300) return 2;
            if (cores >= 4 && freq >= 1900) return 1;
            return 0;
        }

        private static int RamScore()
        {
            int ramMB = SystemInfo.systemMemorySize;
            return ramMB switch
            {
                >= 15000 => 3,
                >= 7500 => 2,
                >= 3500 => 1,
                _ => 0
            };
        }

        private static bool IsIntegratedGpu()
        {
            string name = SystemInfo.graphicsDeviceName.ToLower();
            string vendor = SystemInfo.graphicsDeviceVendor.ToLower();

            bool intelIntegrated = vendor.Contains("intel") && !name.Contains("arc");
            bool amdIntegrated = vendor.Contains("amd") && name.Contains("radeon(tm)"); // iGPUs are often named "Radeon(TM)"
            bool appleM1andLater = vendor.Contains("apple") && name.Contains("apple");

            return intelIntegrated || amdIntegrated || appleM1andLater;
        }
    }
}
