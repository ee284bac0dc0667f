namespace DALROVO.Activity
{
    /// <summary>
    /// Priorities of the game's post-update work (higher runs first): urgent work such as global
    /// encounters goes before work paced by distance.
    /// </summary>
    public static class DALROVOPostUpdatePriority
    {
        public const int Paced = 0;
        public const int Urgent = 10;
    }
}
