using System.Collections.Generic;

namespace TelnoLio.ModSystem
{
    /// <summary>
    /// Every mod source the mod loader reads, in registration order; a source is listed once.
    /// </summary>
    public static class ModSourceRegistry
    {
        private static readonly List<IModSource> sources = new List<IModSource>();

        public static IReadOnlyList<IModSource> Sources => sources;

        public static void Register(IModSource source)
        {
            if (source != null && !sources.Contains(source))
                sources.Add(source);
        }
    }
}
