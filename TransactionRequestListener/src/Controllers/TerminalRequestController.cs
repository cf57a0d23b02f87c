/*
 * Receives HTTP calls, matches each one to a configured terminal by register id, and forwards a
 * typed request to that terminal's plugin at /trl/update. Terminals come from the shared
 * Spin.Terminals list. RequestTransaction writes the caller's auth key into the matching entry,
 * and InvoiceData later sends whatever key is stored there. CheckQueue hands control to the shared
 * ObjectsToSendStateQueue and returns only after its pass ends.
 */
using LormeDor.Front.DejavooSpinIntegration.TRL.DTOs;
using LormeDor.Front.DejavooSpinIntegration.TRL.Models;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System;
using System.Linq;
using TransactionRequestListener.Cache;
using TransactionRequestListener.SPinClient;
using TransactionRequestListener.SPinClient.DTOs;

namespace TransactionRequestListener.Controllers
{
    [Route("api/[controller]/[action]")]
    [ApiController]
    public class TerminalRequestController : Controller
    {
        [HttpPost]
        public void RequestTransaction(TransactionRequestModel request)
        {
            Spin.Write("Request from SPinProxy (RequestTransaction):\n" + JsonConvert.SerializeObject(request));
            // A null GetList counts as false, so nothing is sent unless the flag is explicitly
            // true.
            if (request.GetList.HasValue && request.GetList.Value)
            {
                var terminal = Spin.Terminals.FirstOrDefault(t => t.RegisterId == request.RegisterId);

                if (terminal != null)
                {
                    // The key is stored on the shared terminal object, so later InvoiceData calls
                    // for the same register id send it as well.
                    terminal.AuthKey = request.AuthKey;
                    var spinClient = new SpinClient(terminal.Url);
                    var tranReq = new ModelTranReq()
                    {
                        RegisterId = terminal.RegisterId,
                        AuthKey = terminal.AuthKey,
                        Type = TRLrequestType.RequestTransaction.ToString(),
                        Request = terminal.OrderType
                    };

                    // The returned task is not awaited, so the action can return while the send is
                    // still running.
                    spinClient.SentToFrontPlugin(tranReq, "/trl/update");
                }
                else Spin.Write("Can't find terminal in web.Config");
            }
            else Spin.Write("In request GetList = false");
        }

        [HttpPost]
        public StatusCodeResult InvoiceData(InvoiceDataModel request)
        {
            var jsonStr = JsonConvert.SerializeObject(request);
            Spin.Write("Request from SPinProxy (InvoiceData):\n" + jsonStr);
            // The action returns 200 only when a terminal matches RegId and the request is handed
            // off. An unknown register id or any exception ends in 400.
            try
            {
                var terminal = Spin.Terminals.FirstOrDefault(t => t.RegisterId == request.RegId);

                if (terminal != null)
                {
                    var spinClient = new SpinClient(terminal.Url);
                    var req = new ModelInDataReq()
                    {
                        RegisterId = terminal.RegisterId,
                        AuthKey = terminal.AuthKey,
                        CheckInvoiceStatus = terminal.CheckInvoiceStatus,
                        Type = TRLrequestType.InvoiceData.ToString(),
                        Request = new InvoiceDataRequest(request, new TerminalSettings(terminal.PaymentTypeName, terminal.TipsTypeName, terminal.TipsPaymentTypeName))
                    };

                    spinClient.SentToFrontPlugin(req, "/trl/update");
                    return StatusCode(200);
                }
                else Spin.Write("Can't find terminal in web.Config");
            }
            catch (Exception e)
            {
                Spin.Write(JsonConvert.SerializeObject($"{e}"));
            }
            return BadRequest();
        }

        [HttpGet]
        public StatusCodeResult Ping()
        {
            return StatusCode(200);
        }

        [HttpGet]
        public StatusCodeResult CheckQueue()
        {
            Spin.Write("Request from iikoFront (CheckQueue)");
            try
            {
                // The queue pass runs on this request thread and sleeps five seconds per cached
                // item, so the response waits for the whole pass.
                Spin.ObjectsToSendStateQueue.CheckQueue();
                return StatusCode(200);
            }
            catch (Exception e)
            {
                Spin.Write(JsonConvert.SerializeObject(e.ToString()));
            }
            // 204 is reached only if CheckQueue throws an exception that its own catch does not
            // handle.
            return StatusCode(204);
        }


        [HttpPost]
        public StatusCodeResult TransactionData(object request)
        {
            Spin.Write("Request from SAN (TransactionData):\n" + request.ToString());
            // Every rejection below still answers 200, only a forwarded transaction gets 202, and
            // an exception gives 204, so the caller sees success for data that was ignored.
            try
            {
                // The body is turned into text and deserialized again. A null result is logged and
                // dropped.
                var transactionData = JsonConvert.DeserializeObject<TransactionData>(request.ToString());
                if(transactionData == null)
                {
                    Spin.Write("TransactionData will not be redirected to iikoFront - is not parsed");
                    return StatusCode(200);
                }

                // TPN is tried first, and TerminalId only when no terminal matches TPN.
                var terminal = Spin.Terminals.FirstOrDefault(t => t.RegisterId == transactionData.TPN);
                if(terminal == null)
                    terminal = Spin.Terminals.FirstOrDefault(t => t.RegisterId == transactionData.TerminalId);

                if(terminal == null)
                {
                    Spin.Write("Can't find terminal in web.Config");
                    return StatusCode(200);
                }

                // Проверяем статус транзакции. Мы сохраняем только успешные транзакции
                if (transactionData.Status != TransactionDataStatus.Success)
                {
                    Spin.Write("TransactionData will not be redirected to iikoFront - status is not \"Success\"");
                    return StatusCode(200);
                }

                // Анализируем содержание может ли транзакция относиться к ауказанному заказу
                // Сейчас, к сожалению, мы можем только по тем параметрам, которые введены в платежку в спине при создании заказа.
                // К сожалению, только по номеру заказа.
                if (!string.IsNullOrEmpty(transactionData.N1) && transactionData.N1.ToLower() == "order number")
                {
                    if (!int.TryParse(transactionData.V1, out var orderNumber) || orderNumber == 0)
                    {
                        Spin.Write("Unable to convert value \"V1\" to int or equal 0");
                        return StatusCode(200);
                    }
                }
                else if(!string.IsNullOrEmpty(transactionData.N2) && transactionData.N2.ToLower() == "order number")
                {
                    if (!int.TryParse(transactionData.V2, out var orderNumber) || orderNumber == 0)
                    {
                        Spin.Write("Unable to convert value \"V2\" to int or equal 0");
                        return StatusCode(200);
                    }
                }
                else if (!string.IsNullOrEmpty(transactionData.N3) && transactionData.N3.ToLower() == "order number")
                {
                    if (!int.TryParse(transactionData.V3, out var orderNumber) || orderNumber == 0)
                    {
                        Spin.Write("Unable to convert value \"V3\" to int or equal 0");
                        return StatusCode(200);
                    }
                }
                else
                {
                    Spin.Write("No parameter \"N\" is equal to \"order number\"");
                    return StatusCode(200);
                }

                // The forwarded request carries the raw transaction along with the terminal's
                // payment and tips type names.
                var spinClient = new SpinClient(terminal.Url);
                var req = new ModelTranDataReq()
                {
                    RegisterId = terminal.RegisterId,
                    Type = TRLrequestType.TransactionData.ToString(),
                    Request = new TransactionDataRequest(transactionData, new TerminalSettings(terminal.PaymentTypeName, terminal.TipsTypeName, terminal.TipsPaymentTypeName))
                };

                spinClient.SentToFrontPlugin(req, "/trl/update");
                return StatusCode(202);
            }
            catch (Exception e)
            {
                Spin.Write(JsonConvert.SerializeObject($"{e}"));
            }
            return StatusCode(204);
        }
    }
}
