/*
 * Converts request objects to compact XML strings, and raw terminal replies back to objects, with
 * XmlSerializer. Both serializers share one path: they write with empty namespace mappings and no
 * XML declaration into a memory stream, rewind it, load it into an XmlDocument and return
 * OuterXml.
 */
using System.IO;
using LormeDor.Front.DejavooSpinIntegration.SpinApi.Models;
using LormeDor.Front.DejavooSpinIntegration.SpinApi.Models.RequestTransactions;
using System.Xml;
using System.Xml.Serialization;


namespace LormeDor.Front.DejavooSpinIntegration.SpinApi
{
    public static class XmlSerializeHelper
    {
        public static string SerializeTransaction(Transaction transaction)
        {
            var xmlDoc = new XmlDocument();

            using (MemoryStream xmlStream = new MemoryStream())
            {
                var xmlSerializerNamespaces = new XmlSerializerNamespaces();
                // Mapping the empty prefix to the empty namespace stops XmlSerializer from adding
                // the xsi and xsd namespace declarations to the root element.
                xmlSerializerNamespaces.Add("", "");

                // Uses the runtime type, so the properties and XML attributes of the derived
                // request class are written, not only those of Transaction.
                var xs = new XmlSerializer(transaction.GetType());
                var xmlWriterSetting = new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true };
                using (var xw = XmlWriter.Create(xmlStream, xmlWriterSetting))
                {
                    xs.Serialize(xw, transaction, xmlSerializerNamespaces);
                }

                if (xmlStream.Position > 0)
                {
                    // The writer leaves the stream at its end; without rewinding, Load would find
                    // no content.
                    xmlStream.Position = 0;
                }

                xmlDoc.Load(xmlStream);
            }

            // XmlDocument.Load drops insignificant whitespace by default, so the returned string
            // is not indented.
            return xmlDoc.OuterXml;
        }

        public static ResponseTransaction DerializeResponseTransaction(string rawResponse)
        {
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(ResponseTransaction));

            // Removes xmp wrapper tags around the reply before parsing; any other non-XML text
            // makes Deserialize throw InvalidOperationException.
            using (StringReader stringReader = new StringReader(rawResponse.Replace("<xmp>", "").Replace("</xmp>", "")))
            {
                return (ResponseTransaction)xmlSerializer.Deserialize(stringReader);
            }
        }
        /// <summary>
        /// Generic form of SerializeTransaction for any type XmlSerializer can handle; a null
        /// argument throws on GetType.
        /// </summary>
        public static string SerializeRequest<T>(T objToSerialize)
        {
            var xmlDoc = new XmlDocument();

            using (MemoryStream xmlStream = new MemoryStream())
            {
                var xmlSerializerNamespaces = new XmlSerializerNamespaces();
                xmlSerializerNamespaces.Add("", "");

                var xs = new XmlSerializer(objToSerialize.GetType());
                var xmlWriterSetting = new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true };
                using (var xw = XmlWriter.Create(xmlStream, xmlWriterSetting))
                {
                    xs.Serialize(xw, objToSerialize, xmlSerializerNamespaces);
                }

                if (xmlStream.Position > 0)
                {
                    xmlStream.Position = 0;
                }

                xmlDoc.Load(xmlStream);
            }

            return xmlDoc.OuterXml;
        }

        public static T DerializeResponse<T>(string rawResponse)
        {
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));

            using (StringReader stringReader = new StringReader(rawResponse.Replace("<xmp>", "").Replace("</xmp>", "")))
                return (T)xmlSerializer.Deserialize(stringReader);
        }
    }
}
