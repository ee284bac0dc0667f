namespace DALROVO
{
    /// <summary>
    /// Scale resizes the transform. FillAmount needs a filled Image.
    /// </summary>
    public enum ProgressBarUpdateMode
    {
        Scale,      // 通过 Transform.localScale 缩放
        FillAmount  // 通过 Image.fillAmount 裁剪
    }
}
