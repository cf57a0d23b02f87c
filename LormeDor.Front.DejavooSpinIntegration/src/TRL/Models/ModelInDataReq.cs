/*
 * InvoiceData request as TRLServiceMethods deserializes it, with a structured Request body.
 */
using LormeDor.Front.DejavooSpinIntegration.TRL.DTOs;

namespace LormeDor.Front.DejavooSpinIntegration.TRL.Models
{
    public class ModelInDataReq : ModelReq
    {
        public InvoiceDataRequest Request { get; set; }
    }
}
