namespace TALVOLIX.ConfigPipeline.Runtime
{
    /// <summary>
    /// One value of a parsed config document: an object, an array, a string, an integer, a
    /// non-integer number, a boolean or null.
    /// </summary>
    public abstract class ConfigNode
    {
    }
}
