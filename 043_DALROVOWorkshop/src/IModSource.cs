using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TelnoLio.ModSystem
{
    /// <summary>
    /// A place mods come from: it lists the folders of the mods it currently provides.
    /// </summary>
    public interface IModSource
    {
        string SourceId { get; }
        Task<IReadOnlyList<string>> FindModDirectoriesAsync(CancellationToken ct);
    }
}
