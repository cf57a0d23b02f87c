/*
 * Request body for a credit transaction report over a range of terminal transaction numbers, sent
 * as TransType Get with FromTransNo and ToTransNo.
 */
using System.Xml.Serialization;

namespace LormeDor.Front.DejavooSpinIntegration.SpinApi.Models.RequestTransactions
{
    [XmlTypeAttribute(TypeName = "request", IncludeInSchema = false)]
    public class DetailReportTransaction : Transaction
    {
        /// <summary>
        /// XmlSerializer needs this parameterless constructor; it leaves every field unset.
        /// </summary>
        public DetailReportTransaction()
        {
        }

        public DetailReportTransaction(string terminalId, string authorizationKey, int fromOrderNumber, int toOrderNumber) : base(terminalId, authorizationKey)
        {
            this.TransactionType = "Get";
            this.PaymentType = "Credit";
            this.FromOrderNumber = fromOrderNumber;
            this.ToOrderNumber = toOrderNumber;
        }

        [XmlElement(ElementName = "PaymentType")]
        public string PaymentType { get; set; }

        [XmlElement(ElementName = "FromTransNo")]
        public int FromOrderNumber { get; set; }

        [XmlElement(ElementName = "ToTransNo")]
        public int ToOrderNumber { get; set; }
    }
}
