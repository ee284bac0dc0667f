/*
 * Runs one feedback submission as an enumerator that the caller steps, coroutine-style: it builds
 * a request from the form data, lets an optional configured decorator adjust it, then advances the
 * analytics service's enumerator and yields each of its values outward. When run to its end, every
 * path reports one result to the status coordinator and then to the completion callback.
 * IsSubmitting blocks overlapping submissions on the same instance. Exceptions thrown while
 * building or decorating the request, or while advancing the service, become an Exception-failure
 * result instead of propagating.
 */
namespace TelnoLio.Feedback
{
    public sealed class FeedbackSubmissionController
    {
        private readonly FeedbackUiConfiguration _configuration;

        public bool IsSubmitting { get; private set; }

        public FeedbackSubmissionController(FeedbackUiConfiguration configuration = null)
        {
            // Falls back to the panel's current configuration when none is passed, and hands
            // whichever one is chosen to the shared status coordinator.
            _configuration = configuration ?? FeedbackPanel.CurrentConfiguration;
            FeedbackStatusCoordinator.Configure(_configuration);
        }

        public System.Collections.IEnumerator Submit(FeedbackFormData data, System.Action<TALVOLIX.Analytics.FeedbackSubmissionResult> completed)
        {
            // A call made while another is running reports SubmissionInProgress at once and leaves
            // IsSubmitting alone, so the running submission keeps its flag.
            if (IsSubmitting)
            {
                var busyResult = new TALVOLIX.Analytics.FeedbackSubmissionResult(
                    string.Empty,
                    false,
                    TALVOLIX.Analytics.FeedbackSubmissionFailure.SubmissionInProgress);
                FeedbackStatusCoordinator.HandleLocalResult(busyResult);
                completed?.Invoke(busyResult);
                yield break;
            }

            IsSubmitting = true;
            var result = new TALVOLIX.Analytics.FeedbackSubmissionResult(
                string.Empty,
                false,
                TALVOLIX.Analytics.FeedbackSubmissionFailure.Exception);
            var hasResult = false;

            // Declared outside the try so that the service call below can use it.
            TALVOLIX.Analytics.FeedbackSubmissionRequest request = null;
            try
            {
                request = new TALVOLIX.Analytics.FeedbackSubmissionRequest
                {
                    UserMessage = data?.Description,
                    Contact = data?.Contact,
                    FilesToInclude = data?.Attachments ?? System.Array.Empty<string>()
                };
                _configuration.RequestDecorator?.Decorate(request);
            }
            catch
            {
                result = new TALVOLIX.Analytics.FeedbackSubmissionResult(
                    string.Empty,
                    false,
                    TALVOLIX.Analytics.FeedbackSubmissionFailure.Exception);
                hasResult = true;
            }

            if (!hasResult)
            {
                // The callback may run during any MoveNext; it sets result and hasResult, which
                // the loop and the final reporting read.
                var submission = TALVOLIX.Analytics.FeedbackSubmissionService.Submit(request, submissionResult =>
                {
                    result = submissionResult;
                    hasResult = true;
                });
                while (true)
                {
                    var moved = false;
                    object current = null;
                    // The service enumerator is stepped by hand because a yield return cannot sit
                    // inside a try that has a catch; this lets its exceptions be caught while its
                    // values are still yielded.
                    try
                    {
                        moved = submission.MoveNext();
                        if (moved)
                            current = submission.Current;
                    }
                    catch
                    {
                        result = new TALVOLIX.Analytics.FeedbackSubmissionResult(
                            string.Empty,
                            false,
                            TALVOLIX.Analytics.FeedbackSubmissionFailure.Exception);
                        hasResult = true;
                        break;
                    }

                    if (!moved)
                        break;

                    yield return current;
                }
            }

            // The flag is cleared before the coordinator and callback run, so a completion handler
            // can start a new submission.
            IsSubmitting = false;
            if (!hasResult)
                result = new TALVOLIX.Analytics.FeedbackSubmissionResult(
                    string.Empty,
                    false,
                    TALVOLIX.Analytics.FeedbackSubmissionFailure.Exception);
            FeedbackStatusCoordinator.HandleLocalResult(result);
            completed?.Invoke(result);
        }
    }
}
