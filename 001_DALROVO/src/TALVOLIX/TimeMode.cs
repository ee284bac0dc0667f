/*
 * Selects whether timing code follows or ignores Unity's Time.timeScale.
 */
namespace TALVOLIX
{
    public enum TimeMode
    {
        Scaled,   // 受Time.timeScale影响
        Unscaled  // 不受Time.timeScale影响
    }
}
