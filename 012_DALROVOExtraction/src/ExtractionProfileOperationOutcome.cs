/*
 * Internal outcomes of an extraction profile operation, numbered explicitly from 0 to 4.
 */
namespace DALROVO.Extraction
{
    internal enum ExtractionProfileOperationOutcome
    {
        DomainCommitted = 0,
        PresentationPending = 1,
        Completed = 2,
        AlreadyCompleted = 3,
        AlreadyCompensated = 4,
    }
}
