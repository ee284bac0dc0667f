/*
 * Public provider that reports config creation success as a bool and returns the config through
 * out.
 */
namespace DALROVO.Extraction
{
    public interface IExtractionPlayableConfigProvider
    {
        bool TryCreateConfig(out ExtractionPlayableConfig config);
    }
}
