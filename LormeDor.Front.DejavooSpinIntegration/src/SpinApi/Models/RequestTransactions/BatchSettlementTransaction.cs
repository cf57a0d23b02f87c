/*
 * Request body that asks the terminal to close its batch, sent as TransType Settle with Param
 * Close, plus the base RefId, RegisterId and AuthKey.
 */
using System.Xml.Serialization;

namespace LormeDor.Front.DejavooSpinIntegration.SpinApi.Models.RequestTransactions
{
    [XmlTypeAttribute(TypeName = "request", IncludeInSchema = false)]
    public class BatchSettlementTransaction : Transaction
    {
        public BatchSettlementTransaction()
        {
        }

        public BatchSettlementTransaction(string terminalId, string authorizationKey) : base(terminalId, authorizationKey)
        {
            this.TransactionType = "Settle";
            this.Parameter = "Close";
        }

        [XmlElement(ElementName = "Param")]
        public string Parameter { get; set; }
    }
}
