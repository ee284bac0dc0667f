/*
 * Reports which endless system is active as the tag "new" or "legacy".
 */
namespace DALROVO.GalriVan
{
    public static class EndlessAnalyticsTag
    {
        public static string GetSystemVersion()
        {
            return POBUtilities.EndlessSystemSwitch.UseNewSystem ? "new" : "legacy";
        }
    }
}
