namespace TelnoLio.ModSystem
{
    /// <summary>
    /// The workshop mod source in use; unregistering another source leaves it in place.
    /// </summary>
    public static class WorkshopActiveModSourceRegistry
    {
        public static IModSource Active { get; private set; }

        public static void Register(IModSource source) => Active = source;

        public static void Unregister(IModSource source)
        {
            if (ReferenceEquals(Active, source))
                Active = null;
        }
    }
}
