/*
 * WCF web contract with three JSON HTTP endpoints: a POST at "trl/update" that takes the raw
 * request Message and returns an HTTP status, and GETs at "get/version" for the plugin version and
 * "get/ping" for a liveness status.
 */
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Threading.Tasks;

namespace LormeDor.Front.DejavooSpinIntegration.SpinProxy
{
    [ServiceContract]
    public interface IServiceMethods
    {
        /// <summary>
        /// A bare body with a raw Message parameter leaves reading and parsing the JSON body to the
        /// implementation.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json, UriTemplate = "trl/update")]
        [return: MessageParameter(Name = "Data")]
        Task<HttpStatusCode> RequestTransaction(Message request);

        [OperationContract]
        [WebInvoke(Method = "GET", ResponseFormat = WebMessageFormat.Json, UriTemplate = "get/version")]
        [return: MessageParameter(Name = "Data")]
        Task<System.Version> GetPluginVersion();

        [OperationContract]
        [WebInvoke(Method = "GET", ResponseFormat = WebMessageFormat.Json, UriTemplate = "get/ping")]
        [return: MessageParameter(Name = "Data")]
        Task<HttpStatusCode> Ping();
    }
}
