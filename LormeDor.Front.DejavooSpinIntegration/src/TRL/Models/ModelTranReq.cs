/*
 * RequestTransaction request, whose Request body stays a plain string.
 */
namespace LormeDor.Front.DejavooSpinIntegration.TRL.Models
{
    public class ModelTranReq : ModelReq
    {
        public string Request { get; set; }
    }
}
