namespace DALROVO.Rhythm
{
    /// <summary>
    /// Where timing triggers find the presentation host; the last host registered wins, and a host
    /// unregisters only itself.
    /// </summary>
    public static class RhythmPresentationRegistry
    {
        public static IRhythmPresentationService Service { get; private set; }

        public static void Register(IRhythmPresentationService service)
        {
            if (service != null)
                Service = service;
        }

        public static void Unregister(IRhythmPresentationService service)
        {
            if (ReferenceEquals(Service, service))
                Service = null;
        }
    }
}
