namespace TelnoLio.Feedback
{
    /// <summary>The feedback screen's shared state: the configuration a new submission uses.</summary>
    public static class FeedbackPanel
    {
        public static FeedbackUiConfiguration CurrentConfiguration { get; } = new FeedbackUiConfiguration();
    }
}
