/*
 * One transaction inside InvoiceDataModel.Trans. Every field is text, Amount and Tip included, so
 * no number is parsed on arrival.
 */
namespace LormeDor.Front.DejavooSpinIntegration.TRL.DTOs
{
    public class TransactionModel
    {
        public string PaymType { get; set; }
        public string TransType { get; set; }
        public string InvNum { get; set; }
        public string RefId { get; set; }
        public string Amount { get; set; }
        public string Tip { get; set; }
        public string Untipped { get; set; }
        public string BatchNum { get; set; }
    }
}
