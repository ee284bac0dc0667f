namespace TelnoLio.Feedback
{
    /// <summary>
    /// The game's hooks into the feedback screen; each may be left null. The decorator adds the
    /// game's own data to a request before it is sent.
    /// </summary>
    public sealed class FeedbackUiConfiguration
    {
        public IFeedbackRequestDecorator RequestDecorator;
        public IFeedbackTextResolver TextResolver;
        public IFeedbackStatusPresenter StatusPresenter;
    }
}
