using System;
using System.Xml.Serialization;

namespace LormeDor.Front.DejavooSpinIntegration.SpinApi.Models.RequestTransactions
{
    /// <summary>
    /// The base request. The parameterless constructors exist for XmlSerializer, and the other
    /// constructor creates a new GUID as RefId.
    /// </summary>
    public class Transaction
    {
        public Transaction()
        {
        }

        /// <summary>
        /// Transaction (without amount)
        /// </summary>
        /// <param name="terminalId">Terminal key</param>
        /// <param name="authorizationKey">Authorization key</param>
        public Transaction(string terminalId, string authorizationKey)
        {
            // 'Идентификатор транзакции'
            this.Id = Guid.NewGuid().ToString();
            this.TerminalId = terminalId;
            this.AuthorizationKey = authorizationKey;
        }

        /// <summary>
        /// Идентификатор транзакции
        /// </summary>
        [XmlElement(ElementName = "RefId")]
        public string Id { get; set; }

        /// <summary>
        /// Тип транзакции
        /// </summary>
        [XmlElement(ElementName = "TransType")]
        public string TransactionType { get; set; }

        /// <summary>
        /// Ключ авторизации
        /// </summary>
        [XmlElement(ElementName = "AuthKey")]
        public string AuthorizationKey { get; set; }

        /// <summary>
        /// ИД терминала
        /// </summary>
        [XmlElement(ElementName = "RegisterId")]
        public string TerminalId { get; set; }
    }
}
