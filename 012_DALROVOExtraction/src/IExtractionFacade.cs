/*
 * Public facade reporting whether extraction is enabled, entering the base, and reading base
 * status.
 */
namespace DALROVO.Extraction
{
    public interface IExtractionFacade
    {
        bool IsEnabled { get; }
        bool TryEnterExtractionBase();
        bool TryGetBaseStatus(out ExtractionBaseStatusView status);
    }
}
