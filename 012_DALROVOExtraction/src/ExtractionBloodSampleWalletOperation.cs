/*
 * Lists the two kinds of blood sample wallet change: debit and credit.
 */
namespace DALROVO.Extraction
{
    internal enum ExtractionBloodSampleWalletOperation
    {
        Debit,
        Credit,
    }
}
