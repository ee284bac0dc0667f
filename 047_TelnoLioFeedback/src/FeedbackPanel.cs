namespace TelnoLio.Feedback
{
    /// <summary>The feedback screen's shared state: the configuration a new submission uses.</summary>
    public static class FeedbackPanel
    {
        private static FeedbackUiConfiguration currentConfiguration = new FeedbackUiConfiguration();

        /// <summary>Never null; setting null puts back an empty configuration.</summary>
        public static FeedbackUiConfiguration CurrentConfiguration
        {
            get => currentConfiguration;
            set => currentConfiguration = value ?? new FeedbackUiConfiguration();
        }
    }
}
