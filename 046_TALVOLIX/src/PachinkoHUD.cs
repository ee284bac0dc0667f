namespace TALVOLIX
{
    /// <summary>
    /// What the pachinko HUD shows: whether it is visible, the cost of a ball and the score, as
    /// formatted strings. The game pushes them here; the HUD only draws them.
    /// </summary>
    public static class PachinkoHUD
    {
        public static bool IsShown { get; private set; }
        public static string Cost { get; private set; }
        public static string Score { get; private set; }

        public static void TriggerShow() => IsShown = true;

        public static void TriggerHide() => IsShown = false;

        public static void TriggerCostChanged(string cost) => Cost = cost;

        public static void TriggerScoreChanged(string score) => Score = score;
    }
}
