namespace TelnoLio.UI.Toast
{
    /// <summary>
    /// Screen position of a toast; each anchor has its own container and its own queue.
    /// </summary>
    public enum ToastAnchor
    {
        TopCenter,
        TopRight,
        Center,
        BottomCenter,
        UIBottom
    }
}
