namespace TelnoLio.Feedback
{
    /// <summary>
    /// Shows the outcome of a submission through the configured presenter: Uploaded when the
    /// report was accepted, UploadFailed otherwise, with the text the resolver gives (or the id's
    /// name when there is no resolver).
    /// </summary>
    public static class FeedbackStatusCoordinator
    {
        private static FeedbackUiConfiguration configuration;

        public static void Configure(FeedbackUiConfiguration uiConfiguration)
        {
            configuration = uiConfiguration;
        }

        public static void HandleLocalResult(TALVOLIX.Analytics.FeedbackSubmissionResult result)
        {
            var status = result != null && result.AcceptedLocally ? FeedbackTextId.Uploaded : FeedbackTextId.UploadFailed;
            var presenter = configuration?.StatusPresenter;
            if (presenter == null)
                return;
            var text = configuration.TextResolver?.Resolve(status);
            presenter.Show(status, string.IsNullOrEmpty(text) ? status.ToString() : text);
        }
    }
}
