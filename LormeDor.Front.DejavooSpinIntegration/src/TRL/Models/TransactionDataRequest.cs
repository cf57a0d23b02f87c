/*
 * Body of a TransactionData request, pairing card transaction details with terminal settings; it
 * is filled either by deserialization or by the two-argument constructor.
 */
namespace LormeDor.Front.DejavooSpinIntegration.TRL.Models
{
    public class TransactionDataRequest
    {
        public DTOs.TransactionData TransactionData { get; set; }
        public DTOs.TerminalSettings TerminalAdditionalSettings { get; set; }

        public TransactionDataRequest()
        {
        }

        public TransactionDataRequest(DTOs.TransactionData transactionData, DTOs.TerminalSettings terminalSettings)
        {
            this.TransactionData = transactionData;
            this.TerminalAdditionalSettings = terminalSettings;
        }
    }
}
