// Stand-in for TALVOLIX Analytics (TALVOLIX.Analytics): feedback submission. A request is checked
// as the real service would before sending it; a valid one then fails with ServiceUnavailable,
// since no feedback server is reachable from this build. Nothing is stored or sent.
using System;
using System.Collections;
using System.IO;

namespace TALVOLIX.Analytics
{
    public enum FeedbackSubmissionFailure
    {
        None,
        SubmissionInProgress,
        InvalidRequest,
        AttachmentMissing,
        ServiceUnavailable,
        Exception
    }

    public sealed class FeedbackSubmissionRequest
    {
        public string UserMessage;
        public string Contact;
        public string[] FilesToInclude = Array.Empty<string>();
    }

    public sealed class FeedbackSubmissionResult
    {
        public FeedbackSubmissionResult(string submissionId, bool acceptedLocally, FeedbackSubmissionFailure failure)
        {
            SubmissionId = submissionId ?? string.Empty;
            AcceptedLocally = acceptedLocally;
            Failure = failure;
        }

        public string SubmissionId { get; }
        /// <summary>True once the report is queued on this machine for upload.</summary>
        public bool AcceptedLocally { get; }
        public FeedbackSubmissionFailure Failure { get; }
    }

    public static class FeedbackSubmissionService
    {
        /// <summary>The reason a request would be refused before sending, or None.</summary>
        private static FeedbackSubmissionFailure Validate(FeedbackSubmissionRequest request)
        {
            if (request == null || string.IsNullOrWhiteSpace(request.UserMessage))
                return FeedbackSubmissionFailure.InvalidRequest;
            foreach (var file in request.FilesToInclude ?? Array.Empty<string>())
            {
                if (string.IsNullOrEmpty(file) || !File.Exists(file))
                    return FeedbackSubmissionFailure.AttachmentMissing;
            }
            return FeedbackSubmissionFailure.None;
        }

        /// <summary>Completes in one step and always calls back exactly once.</summary>
        public static IEnumerator Submit(FeedbackSubmissionRequest request, Action<FeedbackSubmissionResult> completed)
        {
            var failure = Validate(request);
            if (failure == FeedbackSubmissionFailure.None)
                failure = FeedbackSubmissionFailure.ServiceUnavailable;
            yield return null;
            completed?.Invoke(new FeedbackSubmissionResult(string.Empty, false, failure));
        }
    }
}
