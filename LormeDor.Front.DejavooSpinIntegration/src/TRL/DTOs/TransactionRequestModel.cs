/*
 * Transaction request fields with snake_case JSON names. The JsonProperty names apply only to
 * Newtonsoft.Json, and the nullable types let an absent key stay null instead of 0 or false.
 */
using Newtonsoft.Json;

namespace LormeDor.Front.DejavooSpinIntegration.TRL.DTOs
{
    public class TransactionRequestModel
    {
        /// <summary>
        /// Properties without JsonProperty, such as Tpn and RegisterId, keep their own names.
        /// </summary>
        public string Tpn { get; set; }
        [JsonProperty("clerk_id")]
        public long? ClerkId { get; set; }
        [JsonProperty("table_num")]
        public long? TableNum { get; set; }
        [JsonProperty("ticket_num")]
        public long? TicketNum { get; set; }
        [JsonProperty("guest_num")]
        public long? GuestNum { get; set; }
        public string Key { get; set; }
        public string RegisterId { get; set; }
        public string AuthKey { get; set; }
        [JsonProperty("get_list")]
        public bool? GetList { get; set; }
        [JsonProperty("server_num")]
        public long? ServerNum { get; set; }
        [JsonProperty("invoice_num")]
        public long? InvoiceNum { get; set; }
        public string Login { get; set; }
    }
}
