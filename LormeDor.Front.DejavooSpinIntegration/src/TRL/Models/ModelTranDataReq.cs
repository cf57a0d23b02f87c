/*
 * TransactionData request as TRLServiceMethods deserializes it; processing it produces the reply
 * status.
 */
namespace LormeDor.Front.DejavooSpinIntegration.TRL.Models
{
    public class ModelTranDataReq : ModelReq
    {
        public TransactionDataRequest Request { get; set; }
    }
}
