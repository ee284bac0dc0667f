/*
 * Exposes each config asset as its type's static Current once InitializeCurrent runs.
 */
namespace DALROVO
{
    public abstract class ConfigInitSingleton<T> : ConfigBase
        where T : ConfigInitSingleton<T>
    {
        public static T Current { get; private set; }

        public override void InitializeCurrent()
        {
            Current = (T)this;
        }
    }
}
