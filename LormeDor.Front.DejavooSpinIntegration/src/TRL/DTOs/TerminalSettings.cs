/*
 * Names of the payment and tips types, sent as TerminalAdditionalSettings with invoice and
 * transaction data; a plain holder that checks none of its values.
 */
namespace LormeDor.Front.DejavooSpinIntegration.TRL.DTOs
{
    public class TerminalSettings
    {
        public string PaymentTypeName { get; set; }
        public string TipsTypeName { get; set; }
        public string TipsPaymentTypeName { get; set; }

        public TerminalSettings()
        {
        }
        public TerminalSettings(string paymentTypeName, string tipsTypeName, string tipsPaymentTypeName)
        {
            this.PaymentTypeName=paymentTypeName;
            this.TipsTypeName=tipsTypeName;
            this.TipsPaymentTypeName=tipsPaymentTypeName;
        }
    }
}
