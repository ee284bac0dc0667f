namespace TelnoLio.ModSystem
{
    /// <summary>
    /// The platform pages and the mod source that workshop screens use; unregistering another
    /// platform leaves both in place.
    /// </summary>
    public static class WorkshopPlatformUiRegistry
    {
        public static IWorkshopPlatformUi Platform { get; private set; }
        public static IModSource Source { get; private set; }

        public static void Register(IWorkshopPlatformUi platform, IModSource source)
        {
            Platform = platform;
            Source = source;
        }

        public static void Unregister(IWorkshopPlatformUi platform)
        {
            if (!ReferenceEquals(Platform, platform))
                return;
            Platform = null;
            Source = null;
        }
    }
}
