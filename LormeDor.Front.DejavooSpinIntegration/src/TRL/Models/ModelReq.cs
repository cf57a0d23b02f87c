/*
 * Fields shared by all three request shapes. Type holds the request kind that TRLServiceMethods
 * matches, and a null CheckInvoiceStatus counts as false.
 */
using Newtonsoft.Json;

namespace LormeDor.Front.DejavooSpinIntegration.TRL.Models
{
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class ModelReq
    {
        public string RegisterId { get; set; }
        public string AuthKey { get; set; }
        public bool? CheckInvoiceStatus { get; set; }
        public string Type { get; set; }
    }
}
