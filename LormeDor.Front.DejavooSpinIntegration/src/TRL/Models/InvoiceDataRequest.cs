/*
 * Body of an InvoiceData request, pairing the received invoice data with terminal settings; its
 * Status decides whether TRLServiceMethods stops at Cancel.
 */
using LormeDor.Front.DejavooSpinIntegration.TRL.DTOs;

namespace LormeDor.Front.DejavooSpinIntegration.TRL.Models
{
    public class InvoiceDataRequest
    {
        public InvoiceDataModel InvoiceData { get; set; }
        public TerminalSettings TerminalAdditionalSettings { get; set; }

        public InvoiceDataRequest()
        {
        }

        public InvoiceDataRequest(InvoiceDataModel invoiceDataModel, TerminalSettings terminalSettings)
        {
            this.InvoiceData = invoiceDataModel;
            this.TerminalAdditionalSettings = terminalSettings;
        }
    }
}
