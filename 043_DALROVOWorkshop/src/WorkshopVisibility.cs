namespace TelnoLio.ModSystem
{
    /// <summary>
    /// Who can see a published item; numbered as Steam's published-file visibility.
    /// </summary>
    public enum WorkshopVisibility
    {
        Public = 0,
        FriendsOnly = 1,
        Private = 2,
        Unlisted = 3
    }
}
