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
            public void Decorate(FeedbackSubmissionRequest request)
            {
                if (Throw) throw new InvalidOperationException("no build info");
            }
            public string Resolve(FeedbackTextId textId) => textId == FeedbackTextId.UploadFailed ? "Upload failed" : null;
            public void Show(FeedbackTextId status, string text) => Shown.Add(text);
        }

        [Fact]
        public void EachSubmissionReportsOneOutcomeAndASecondOneWaitsForTheFirst()
        {
            var hooks = new Hooks();
            var controller = new FeedbackSubmissionController(new FeedbackUiConfiguration { RequestDecorator = hooks, TextResolver = hooks, StatusPresenter = hooks });
            var results = new List<FeedbackSubmissionFailure>();
            var form = new FeedbackFormData { Description = "Crashed in room 3" };
            try
            {
                var first = controller.Submit(form, result => results.Add(result.Failure));
                Assert.True(first.MoveNext());
                Assert.True(controller.IsSubmitting);
                Assert.False(controller.Submit(form, result => results.Add(result.Failure)).MoveNext());
                while (first.MoveNext()) { }
                Assert.False(controller.IsSubmitting);

                var blank = controller.Submit(new FeedbackFormData { Description = " " }, result => results.Add(result.Failure));
                while (blank.MoveNext()) { }
                hooks.Throw = true;
                Assert.False(controller.Submit(form, result => results.Add(result.Failure)).MoveNext());

                Assert.Equal(new[] { FeedbackSubmissionFailure.SubmissionInProgress, FeedbackSubmissionFailure.ServiceUnavailable,
                    FeedbackSubmissionFailure.InvalidRequest, FeedbackSubmissionFailure.Exception }, results);
                Assert.Equal(4, hooks.Shown.FindAll(text => text == "Upload failed").Count);
                Assert.Equal(FeedbackTextId.UploadFailed, FeedbackStatusCoordinator.LastStatus);
            }
            finally
            {
                FeedbackStatusCoordinator.Configure(null);
            }
        }
    }
}
