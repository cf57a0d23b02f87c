/*
 * Request body asking the terminal for its daily report, sent as TransType Report with ReportType
 * Daily, plus the base RefId, RegisterId and AuthKey.
 */
using System.Xml.Serialization;

namespace LormeDor.Front.DejavooSpinIntegration.SpinApi.Models.RequestTransactions
{
    [XmlTypeAttribute(TypeName = "request", IncludeInSchema = false)]
    public class ReportTransaction : Transaction
    {
        public ReportTransaction()
        {
        }

        public ReportTransaction(string terminalId, string authorizationKey, int fromOrderNumber, int toOrderNumber) : base(terminalId, authorizationKey)
        {
            this.TransactionType = "Report";
            this.ReportType = "Daily";
        }

        [XmlElement(ElementName = "ReportType")]
        public string ReportType { get; set; }
    }
}
