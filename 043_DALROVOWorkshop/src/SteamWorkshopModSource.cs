/*
 * Asks the Workshop client for the subscribed items, waiting at most the given timeout. It returns
 * the install folders of those items that directly contain a file named manifestFileName. A query
 * whose result does not report success yields an empty list rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace TelnoLio.ModSystem.Steam
{
    /// <summary>
    /// Provides the installed subscribed Workshop items that hold a mod manifest. Without Steam it
    /// provides none.
    /// </summary>
    public sealed class SteamWorkshopModSource : IModSource
    {
        private readonly SteamWorkshopClient client;
        private readonly string manifestFileName;
        private readonly TimeSpan timeout;

        public SteamWorkshopModSource(SteamWorkshopClient client, string sourceId, string manifestFileName, TimeSpan timeout)
        {
            this.client = client;
            SourceId = sourceId;
            this.manifestFileName = manifestFileName;
            this.timeout = timeout;
        }

        public string SourceId { get; }

        public async Task<IReadOnlyList<string>> FindModDirectoriesAsync(CancellationToken ct)
        {
            WorkshopQueryResult result = await client.QuerySubscribedItemsAsync(timeout, ct);
            var directories = new List<string>();
            if (!result.Succeeded)
                return directories;

            foreach (WorkshopItemInfo item in result.Items)
            {
                // Items with no install path (not installed) are skipped, and the null-conditional
                // guards null entries. Path.Combine checks for the manifest only at the top of the
                // install folder, not in subfolders.
                if (!string.IsNullOrWhiteSpace(item?.InstallPath)
                    && File.Exists(Path.Combine(item.InstallPath, manifestFileName)))
                    directories.Add(item.InstallPath);
            }
            return directories;
        }
    }
}
