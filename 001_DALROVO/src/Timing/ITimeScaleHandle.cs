namespace TelnoLio.Timing
{
    /// <summary>
    /// One modifier or freeze held on a domain. Release fades it out over the given unscaled
    /// seconds (at once for zero); releasing twice does nothing.
    /// </summary>
    public interface ITimeScaleHandle
    {
        TimeDomainId Domain { get; }
        bool IsReleased { get; }
        void Release(float duration);
    }
}
