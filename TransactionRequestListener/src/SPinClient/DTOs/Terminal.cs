namespace TransactionRequestListener.SPinClient.DTOs
{
    /// <summary>A SPIn terminal from the settings, and the plug-in endpoint (Url) that serves it.</summary>
    public class Terminal
    {
        public string RegisterId { get; set; }
        public string AuthKey { get; set; }
        public string Url { get; set; }
        /// <summary>Which orders the terminal lists: table, delivery, pickup, or all.</summary>
        public string OrderType { get; set; }
        public bool? CheckInvoiceStatus { get; set; }
        public string PaymentTypeName { get; set; }
        public string TipsTypeName { get; set; }
        public string TipsPaymentTypeName { get; set; }
    }
}
