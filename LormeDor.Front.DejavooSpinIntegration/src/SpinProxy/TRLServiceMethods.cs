/*
 * Implements the operations served by the host that TRLService opens. Ping and GetPluginVersion
 * answer health and version queries. RequestTransaction reads the incoming message as text and
 * picks one of three request shapes by the value of its Type element. It then deserializes the
 * body with DataContractJsonSerializer into ModelTranReq, ModelInDataReq or ModelTranDataReq, logs
 * it as indented JSON, and passes it to the matching method of
 * SpinIntegrationPlugin.InvoicesRequestProcessor. Any exception on that path is logged and
 * answered with NoContent.
 */
using LormeDor.Front.DejavooSpinIntegration.TRL.DTOs;
using LormeDor.Front.DejavooSpinIntegration.TRL.Models;
using Newtonsoft.Json;
using Resto.Front.Api;
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading.Tasks;

namespace LormeDor.Front.DejavooSpinIntegration.SpinProxy
{
    public class TRLServiceMethods : IServiceMethods
    {
        public async Task<Version> GetPluginVersion()
        {
            PluginContext.Log.Info("sdsd");
            await Task.Delay(10);
            // The version of the assembly that holds this class, which is the plugin itself.
            return Assembly.GetExecutingAssembly().GetName().Version;
        }

        /// <summary>
        /// Serializes the returned status under the name Data instead of the default result name.
        /// </summary>
        [return: MessageParameter(Name = "Data")]
        public async Task<HttpStatusCode> Ping()
        {
            await Task.Delay(10);
            return HttpStatusCode.OK;
        }

        public async Task<HttpStatusCode> RequestTransaction(Message request)
        {
            try
            {
                // Message.ToString gives the message as XML text. Under WCF's JSON-to-XML mapping
                // the Type key shows up as a Type element, which the checks below find by
                // substring.
                string data = request.ToString();
                if (data != null)
                {
                    // Matches the enum name followed by the closing tag, for example
                    // RequestTransaction</Type>. Contains is case-sensitive, a value that merely
                    // ends with the enum name also matches, and the three checks run in order so
                    // the first hit wins.
                    if (data.Contains($"{TRLrequestType.RequestTransaction}</Type>"))
                    {
                        var content =
                            request.GetBody<ModelTranReq>(
                                new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(
                                    ModelTranReq)));
                        PluginContext.Log.Info("Request from TRL:\n" + JsonConvert.SerializeObject(content, Formatting.Indented));

                    await SpinIntegrationPlugin.InvoicesRequestProcessor.ProcessingRequestTransaction(content);
                    return HttpStatusCode.OK;
                    }
                    else if (data.Contains($"{TRLrequestType.InvoiceData}</Type>"))
                    {
                        var content =
                            request.GetBody<ModelInDataReq>(
                                new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(
                                    ModelInDataReq)));

                        PluginContext.Log.Info("Request from TRL:\n" + JsonConvert.SerializeObject(content, Formatting.Indented));

                    // Exact, case-sensitive comparison: only "Cancel" stops processing, and the
                    // request is still answered with OK. A missing Request or InvoiceData throws
                    // here, and the catch turns that into NoContent.
                    if (content.Request.InvoiceData.Status == "Cancel")
                    {
                            PluginContext.Log.Info("Operationa canceled");
                            return HttpStatusCode.OK;

                    }
                    else if(content.CheckInvoiceStatus != null && content.CheckInvoiceStatus.Value==true)
                    {
                            await SpinIntegrationPlugin.InvoicesRequestProcessor.ProcessingInvoiceDataRequestWhithStatusRequest(content);
                            return HttpStatusCode.OK;
                    }

                        await SpinIntegrationPlugin.InvoicesRequestProcessor.ProcessingInvoiceDataRequest(content);
                        return HttpStatusCode.OK;
                    }
                    else if (data.Contains($"{TRLrequestType.TransactionData}</Type>"))
                    {
                        var content =
                            request.GetBody<ModelTranDataReq>(
                                new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(
                                    ModelTranDataReq)));

                        PluginContext.Log.Info("Request from TRL:\n" + JsonConvert.SerializeObject(content, Formatting.Indented));
                        // Unlike the other two branches, this one returns the processor's own
                        // status code to the caller.
                        return await SpinIntegrationPlugin.InvoicesRequestProcessor.ProcessingTransactionDataRequest(content);
                    }
                }
                // Reached when the text is null or no Type value matched; the request is logged as
                // an error but is still answered with the final OK.
                PluginContext.Log.Error($"Not allowed type : \n{request}");
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"{e}");
                // Failures in deserialization, processing and logging all end here, so the caller
                // sees NoContent instead of an error status.
                return HttpStatusCode.NoContent;
            }

            return HttpStatusCode.OK;
        }
    }
}
