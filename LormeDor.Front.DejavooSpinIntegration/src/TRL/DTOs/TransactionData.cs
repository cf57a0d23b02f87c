/*
 * Card transaction details carried inside a TransactionData request. DataContractJsonSerializer
 * reads them and matches JSON keys to these property names exactly.
 */
using System;

namespace LormeDor.Front.DejavooSpinIntegration.TRL.DTOs
{
    public class TransactionData
    {
        public string Id { get; set; }
        public string Number { get; set; }
        /// <summary>
        /// Kept as text, so no date format is parsed on arrival.
        /// </summary>
        public string DateTime { get; set; }
        /// <summary>
        /// A non-nullable int takes 0 when its key is absent, and a JSON null for it fails
        /// deserialization; SurchargeAmount alone accepts null.
        /// </summary>
        public int TotalAmount { get; set; }
        public int Amount { get; set; }
        public string CardHolder { get; set; }
        public string CardNumber { get; set; }
        /// <summary>
        /// CardType, CardMode, AccountSource and TransactionMode arrive as numbers, while
        /// CardTypeName and TransactionTypeName carry text.
        /// </summary>
        public int CardType { get; set; }
        public string CardTypeName { get; set; }
        public int CardMode { get; set; }
        public int AccountSource { get; set; }
        public int TransactionMode { get; set; }
        public string TransactionType { get; set; }
        public string TransactionTypeName { get; set; }
        public int? SurchargeAmount { get; set; }
        public int TipAmount { get; set; }
        public string ExternalVoucherId { get; set; }
        public string ClerkId { get; set; }
        /// <summary>
        /// DataContractJsonSerializer reads enums from their numeric value, so Status must arrive
        /// as a number.
        /// </summary>
        public TransactionDataStatus Status { get; set; }
        public string CustomerPhone { get; set; }
        public string TypeTransaction { get; set; }
        public string TerminalId { get; set; }
        public string TPN { get; set; }
        public string MerchantName { get; set; }
        public int CityTax { get; set; }
        public int StateTax { get; set; }
        public string FiscalControlNumber { get; set; }
        public string BatchNumber { get; set; }
        public string InvoiceNumber { get; set; }
        public string AprovalCode { get; set; }
        public string N1 { get; set; }
        public string V1 { get; set; }
        public string N2 { get; set; }
        public string V2 { get; set; }
        public string N3 { get; set; }
        public string V3 { get; set; }
        public string ReferenceId { get; set; }
        public string Mmname { get; set; }


    }
}
