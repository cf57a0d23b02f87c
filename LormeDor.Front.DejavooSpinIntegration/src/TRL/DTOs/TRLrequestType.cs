/*
 * Enums with explicit numeric values; the TRL cache stores the name of TransactionData as an auth
 * key.
 */
namespace LormeDor.Front.DejavooSpinIntegration.TRL.DTOs
{
    public enum TRLrequestType
    {
        RequestTransaction = 11,

        InvoiceData = 22,

        TransactionData = 33
    }

    public enum TransactionDataStatus
    {
        Success = 1,

        Failed = 2
    }
}
