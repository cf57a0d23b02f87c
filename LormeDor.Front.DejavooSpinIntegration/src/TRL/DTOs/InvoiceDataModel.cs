/*
 * Invoice data received in an InvoiceData request. TRLServiceMethods compares Status with
 * "Cancel", and Trans lists the invoice's transactions.
 */
using System.Collections.Generic;

namespace LormeDor.Front.DejavooSpinIntegration.TRL.DTOs
{
    public class InvoiceDataModel
    {
        public List<TransactionModel> Trans { get; set; }
        public string Status { get; set; }
        public string RefId { get; set; }
        public string RegId { get; set; }
        public string Tpn { get; set; }

    }
}
