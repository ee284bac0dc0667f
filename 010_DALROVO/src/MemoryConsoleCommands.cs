/*
 * Builds a one-off memory report from a console command. It reads the Unity Profiler totals, then
 * finds textures, audio clips and meshes with Resources.FindObjectsOfTypeAll, sums each object's
 * runtime size, and lists the largest topN of each kind. It also lists the size of every live
 * WeaponDataSO entry, in key order. The report is assembled in one StringBuilder, written to the
 * Unity log, and then saved as a timestamped text file under Application.persistentDataPath. No
 * state is kept between calls.
 */
using QFSW.QC;
using System;
using System.IO;
using System.Text;
using System.Linq;
using DALROVO.Weapons;
using UnityEngine;
using UnityEngine.Profiling;

namespace DALROVO
{
    /// <summary>
    ///     内存调试 Console 命令
    /// </summary>
    internal static class MemoryConsoleCommands
    {

        /// <summary>
        /// topN limits only the rows printed per asset section; each section's count and total
        /// still cover every object found. A topN of zero or less makes Take yield nothing, so only
        /// the section headers appear.
        /// </summary>
        [Command]
        private static void TakeMemorySnapshot(int topN = 10)
        {
            var sb = new StringBuilder();
            // DateTime.Now is local time, so the header shows the machine's clock rather than UTC.
            sb.AppendLine($"=== Memory Snapshot ({DateTime.Now:yyyy-MM-dd HH:mm:ss}) ===");
            sb.AppendLine();

            // 总体统计
            long totalAllocated = Profiler.GetTotalAllocatedMemoryLong();
            long totalReserved = Profiler.GetTotalReservedMemoryLong();
            long monoUsed = Profiler.GetMonoUsedSizeLong();
            long monoHeap = Profiler.GetMonoHeapSizeLong();

            // Integer division truncates, so 1,572,864 bytes (1.5 MB) prints as 1 MB here, while
            // the section totals below divide by 1024.0 and keep one decimal.
            sb.AppendLine($"Total Allocated: {totalAllocated / 1024 / 1024} MB");
            sb.AppendLine($"Total Reserved: {totalReserved / 1024 / 1024} MB");
            sb.AppendLine($"Mono Used: {monoUsed / 1024 / 1024} MB");
            sb.AppendLine($"Mono Heap: {monoHeap / 1024 / 1024} MB");
            sb.AppendLine($"Loaded WeaponDataSO: {WeaponDataProvider.LoadedWeaponData.Count}");
            sb.AppendLine();

            // 纹理统计
            Texture[] textures = Resources.FindObjectsOfTypeAll<Texture>();
            long totalTextureSize = 0;
            var textureList = new System.Collections.Generic.List<(string name, long size)>();

            foreach (Texture tex in textures)
            {
                // Every texture is measured and summed, even though only topN names are printed
                // later.
                long size = Profiler.GetRuntimeMemorySizeLong(tex);
                totalTextureSize += size;
                textureList.Add((tex.name, size));
            }

            sb.AppendLine($"--- Textures: {textures.Length} assets, {totalTextureSize / 1024.0 / 1024:F1} MB ---");
            // Sorted largest first; OrderByDescending is stable, so equal sizes keep the order
            // FindObjectsOfTypeAll returned.
            foreach ((string name, long size) in textureList.OrderByDescending(x => x.size).Take(topN))
            {
                sb.AppendLine($"  {name}: {size / 1024.0 / 1024:F2} MB");
            }

            sb.AppendLine();

            // WeaponDataSO 统计
            sb.AppendLine("--- Loaded WeaponDataSO ---");
            foreach (System.Collections.Generic.KeyValuePair<string, WeaponDataSO> kvp in WeaponDataProvider.LoadedWeaponData.OrderBy(pair => pair.Key))
            {
                WeaponDataSO weaponData = kvp.Value;
                // Unity's bool conversion skips null and destroyed entries, so such keys are
                // counted in the total above but left out of this list.
                if (weaponData)
                {
                    long size = Profiler.GetRuntimeMemorySizeLong(weaponData);
                    sb.AppendLine($"  {kvp.Key}: {size / 1024.0 / 1024:F2} MB");
                }
            }

            sb.AppendLine();

            // AudioClip 统计
            AudioClip[] audioClips = Resources.FindObjectsOfTypeAll<AudioClip>();
            long totalAudioSize = 0;
            var audioList = new System.Collections.Generic.List<(string name, long size)>();

            foreach (AudioClip clip in audioClips)
            {
                long size = Profiler.GetRuntimeMemorySizeLong(clip);
                totalAudioSize += size;
                audioList.Add((clip.name, size));
            }

            sb.AppendLine($"--- AudioClips: {audioClips.Length} assets, {totalAudioSize / 1024.0 / 1024:F1} MB ---");
            foreach ((string name, long size) in audioList.OrderByDescending(x => x.size).Take(topN))
            {
                sb.AppendLine($"  {name}: {size / 1024.0 / 1024:F2} MB");
            }

            sb.AppendLine();

            // Mesh 统计
            Mesh[] meshes = Resources.FindObjectsOfTypeAll<Mesh>();
            long totalMeshSize = 0;
            var meshList = new System.Collections.Generic.List<(string name, long size)>();

            foreach (Mesh mesh in meshes)
            {
                long size = Profiler.GetRuntimeMemorySizeLong(mesh);
                totalMeshSize += size;
                meshList.Add((mesh.name, size));
            }

            sb.AppendLine($"--- Meshes: {meshes.Length} assets, {totalMeshSize / 1024.0 / 1024:F1} MB ---");
            foreach ((string name, long size) in meshList.OrderByDescending(x => x.size).Take(topN))
            {
                sb.AppendLine($"  {name}: {size / 1024.0 / 1024:F2} MB");
            }

            sb.AppendLine();
            sb.AppendLine("=== End Snapshot ===");

            // 输出到控制台
            Debug.Log(sb.ToString());

            // 同时保存到文件
            string filePath = Path.Combine(Application.persistentDataPath, $"MemorySnapshot_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
            File.WriteAllText(filePath, sb.ToString());
            Debug.Log($"[MemoryStats] Saved to: {filePath}");
        }
    }
}
