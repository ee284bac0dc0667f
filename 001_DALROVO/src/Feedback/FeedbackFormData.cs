namespace TelnoLio.Feedback
{
    /// <summary>What the player filled in on the feedback form; attachments are file paths.</summary>
    public sealed class FeedbackFormData
    {
        public string Description;
        public string Contact;
        public string[] Attachments = System.Array.Empty<string>();
    }
}
