namespace DALROVO.Workshop
{
    /// <summary>
    /// What this build does with the Workshop: it reads subscribed content (through Steam, when
    /// Steam runs), and public publishing stays disabled; private and friends-only uploads are
    /// left to the publish policy.
    /// </summary>
    public static class WorkshopReleasePolicy
    {
        public static bool ShouldConsumeExternalContent => true;
        public static bool ShouldAllowPublicPublishing => false;
    }
}
