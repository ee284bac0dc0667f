/*
 * Declares identifiers for the feedback UI's texts and the extension points it uses: picking
 * attachments within a remaining slot count, resolving text for an identifier, adjusting an
 * outgoing request, and showing a status.
 */
namespace TelnoLio.Feedback
{
    public enum FeedbackTextId
    {
        Title,
        Description,
        ContactOptional,
        AttachmentOptional,
        Send,
        Cancel,
        Uploading,
        Uploaded,
        UploadFailed
    }

    public interface IFeedbackAttachmentPicker
    {
        void PickAttachments(int remainingSlots, System.Action<string[]> completed);
    }

    public interface IFeedbackTextResolver
    {
        string Resolve(FeedbackTextId textId);
    }

    public interface IFeedbackRequestDecorator
    {
        void Decorate(TALVOLIX.Analytics.FeedbackSubmissionRequest request);
    }

    public interface IFeedbackStatusPresenter
    {
        void Show(FeedbackTextId status, string text);
    }
}
