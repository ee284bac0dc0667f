/*
 * Drives FeedbackSubmissionController.Submit by calling MoveNext on the returned enumerator, with
 * one Hooks object serving as request decorator, text resolver and status presenter. Each
 * submission's callback adds its failure to results, and Hooks records each status text shown. The
 * finally block clears FeedbackStatusCoordinator's configuration so it does not carry into other
 * tests.
 */
using System;
using System.Collections.Generic;
using TALVOLIX.Analytics;
using TelnoLio.Feedback;
using Xunit;

namespace Tests
{
    // The bug report panel runs Submit as a coroutine; here it is stepped by hand.
    public class FeedbackTests
    {
        private sealed class Hooks : IFeedbackRequestDecorator, IFeedbackTextResolver, IFeedbackStatusPresenter
        {
            public bool Throw;
            public readonly List<string> Shown = new List<string>();
            public void Decorate(FeedbackSubmissionRequest request) { if (Throw) throw new InvalidOperationException(); }
            /// <summary>
            /// Only UploadFailed resolves to text; every other id gives null.
            /// </summary>
            public string Resolve(FeedbackTextId textId) => textId == FeedbackTextId.UploadFailed ? "Failed" : null;
            public void Show(FeedbackTextId status, string text) => Shown.Add(text);
        }

        [Fact]
        public void EachSubmissionReportsOneOutcomeAndASecondOneWaitsForTheFirst()
        {
            var hooks = new Hooks();
            var controller = new FeedbackSubmissionController(new FeedbackUiConfiguration { RequestDecorator = hooks, TextResolver = hooks, StatusPresenter = hooks });
            var results = new List<FeedbackSubmissionFailure>();
            System.Collections.IEnumerator Submit(string text) => controller.Submit(new FeedbackFormData { Description = text }, result => results.Add(result.Failure));
            try
            {
                var first = Submit("Crashed in room 3");
                Assert.True(first.MoveNext() && controller.IsSubmitting);
                // While the first submission is still running, a second ends on its first step and
                // reports SubmissionInProgress.
                Assert.False(Submit("again").MoveNext());
                // Running the first to its end reports ServiceUnavailable, the second entry in
                // results.
                while (first.MoveNext()) { }
                // A description of only whitespace is reported as InvalidRequest.
                var blank = Submit(" ");
                while (blank.MoveNext()) { }
                hooks.Throw = true;
                // With the decorator throwing, the submission ends on its first step and reports
                // Exception.
                Assert.False(Submit("Crashed").MoveNext());

                Assert.False(controller.IsSubmitting);
                Assert.Equal(new[] { FeedbackSubmissionFailure.SubmissionInProgress, FeedbackSubmissionFailure.ServiceUnavailable,
                    FeedbackSubmissionFailure.InvalidRequest, FeedbackSubmissionFailure.Exception }, results);
                Assert.Equal(new[] { "Failed", "Failed", "Failed", "Failed" }, hooks.Shown);
            }
            finally
            {
                FeedbackStatusCoordinator.Configure(null);
            }
        }
    }
}
