/*
 * Turns a person's name, birth data, address, e-mail and mobile number into a version 3
 * idconfirmation XML document for A-Trust account creation. BuildXml writes the elements in a
 * fixed order, passing every free-text property through EscapeText, then adds fixed
 * identification, server and activation values. It ends with a hash that ties the mobile number to
 * the activation PIN. Only MobileNumber and ActivationPin are required; any other unset property
 * becomes an empty element.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace Torbenix.RenmeVia.Utils.Pdf.ExternalSignature.ATrust
{
    /// <summary>
    /// Account creation data needed by A-Trust.
    /// </summary>
    public class IdentityData
    {
        /// <summary>
        /// These values are the same for every request and are written verbatim, without escaping,
        /// into the identification, server token and custom sections.
        /// </summary>
        private const string ID_METHOD = "VideoId";
        private const string SERVER_TOKEN = "123456789";
        private const string SERVER_IDENTIFICATION = "EXAMPLE-CO";
        private const string ACTIVATION_PROCESS = "EXAMPLECO";

        public string ActivationPin { get; set; }

        public string GivenName { get; set; }
        public string FamilyName { get; set; }
        public IdenitySex Sex { get; set; }
        public DateTime? DateOfBirth { get; set; }
        public string PlaceOfBirth { get; set; }
        
        public string EMailAddress { get; set; }
        public string MobileNumber { get; set; }
        
        public string StreetName { get; set; }
        public string BuildingNumber { get; set; }
        public string Unit { get; set; }
        public string CountryCode { get; set; }
        public uint? PostalCode { get; set; }
        public string Municipality { get; set; }

        /// <summary>
        /// Hashes the UTF-8 bytes of the mobile number followed directly by the PIN, with no
        /// separator, using SHA-256, and returns the result as Base64. For example, "+431" and PIN
        /// "12" hash the text "+43112". The 32-byte digest always gives 44 characters.
        /// </summary>
        private string ComputeHash()
        {
            if (string.IsNullOrEmpty(MobileNumber)) throw new InvalidOperationException("Cannot compute hash when no mobile number is set!");
            if (string.IsNullOrEmpty(ActivationPin)) throw new InvalidOperationException("Cannot compute hash when no activation PIN is set!");

            var hashValue = MobileNumber + ActivationPin;
            var hashValueBytes = Encoding.UTF8.GetBytes(hashValue);
            using (var sha256 = new SHA256CryptoServiceProvider())
                return Convert.ToBase64String(sha256.ComputeHash(hashValueBytes));
        }

        /// <summary>
        /// XText.ToString yields the XML-escaped text, so "A &amp; B" becomes "A &amp;amp; B". Null
        /// becomes an empty string, which gives an empty element.
        /// </summary>
        private static string EscapeText(string value)
        {
            return value == null ? string.Empty : new XText(value).ToString();
        }

        /// <summary>
        /// Appends every element even when its value is empty, so the structure never changes. The
        /// hash is computed last, so a missing mobile number or PIN throws
        /// InvalidOperationException and no partial document is returned.
        /// </summary>
        public string BuildXml(string returnUrl)
        {
            var xml = new StringBuilder();

            xml.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\" ?>");
            xml.Append("<idr:Confirmation Version=\"3\"" + 
                       " xmlns:idr=\"http://reference.e-government.gv.at/namespace/idconfirmation#\"" +
                       " xmlns:pd=\"http://reference.e-government.gv.at/namespace/persondata/20020228#\">");
            xml.Append("<pd:CompactPhysicalPerson>");
            xml.Append("<pd:CompactName>");
            xml.Append("<pd:GivenName>" + EscapeText(GivenName) + "</pd:GivenName>");
            xml.Append("<pd:FamilyName>" + EscapeText(FamilyName) + "</pd:FamilyName>");
            xml.Append("</pd:CompactName>");
            // Unknown gives an empty element; any other value is written as its enum name in lower
            // case.
            xml.Append("<pd:Sex>" + ((Sex != IdenitySex.Unknown) ? Sex.ToString().ToLower() : string.Empty) + "</pd:Sex>");
            // A null date gives an empty element; otherwise the date is written as four-digit
            // year, month and day, for example 1980-03-07.
            xml.Append("<pd:DateOfBirth>" + DateOfBirth?.ToString("yyyy-MM-dd") + "</pd:DateOfBirth>");
            xml.Append("<pd:PlaceOfBirth>" + EscapeText(PlaceOfBirth) + "</pd:PlaceOfBirth>");
            xml.Append("</pd:CompactPhysicalPerson>");

            xml.Append("<pd:CompactPostalAddress>");
            // The code is upper-cased before escaping, so "at" is written as "AT".
            xml.Append("<pd:CountryCode>" + EscapeText(CountryCode?.ToUpper()) + "</pd:CountryCode>");
            // A null postal code gives an empty element.
            xml.Append($"<pd:PostalCode>{PostalCode}</pd:PostalCode>");
            xml.Append("<pd:Municipality>" + EscapeText(Municipality) + "</pd:Municipality>");
            xml.Append("<pd:DeliveryAddress>");
            xml.Append("<pd:StreetName>" + EscapeText(StreetName) + "</pd:StreetName>");
            xml.Append("<pd:BuildingNumber>" + EscapeText(BuildingNumber) + "</pd:BuildingNumber>");
            xml.Append("<pd:Unit>" + EscapeText(Unit) + "</pd:Unit>");
            xml.Append("</pd:DeliveryAddress>");
            xml.Append("</pd:CompactPostalAddress>");

            xml.Append("<idr:SignatoryData>");
            xml.Append("<idr:EMailAddress>" + EscapeText(EMailAddress) + "</idr:EMailAddress>");
            xml.Append("</idr:SignatoryData>");

            xml.Append("<idr:Identification>");
            xml.Append("<idr:IdMethod>" + ID_METHOD + "</idr:IdMethod>");
            xml.Append("</idr:Identification>");

            xml.Append("<idr:ServerToken>");
            xml.Append("<idr:Token>" + SERVER_TOKEN + "</idr:Token>");
            xml.Append("<idr:ServerIdentification>" + SERVER_IDENTIFICATION + "</idr:ServerIdentification>");
            // Unlike the properties, returnUrl goes straight into an XText, which throws on null,
            // so the caller must always pass a URL.
            xml.Append("<idr:ResponseUrl>" + new XText(returnUrl) + "</idr:ResponseUrl>");
            xml.Append("</idr:ServerToken>");

            xml.Append("<idr:Custom>");
            xml.Append("<idr:Value Name=\"ActivationProcess\">" + ACTIVATION_PROCESS + "</idr:Value>");
            xml.Append("</idr:Custom>");

            xml.Append("<idr:Binding>");
            xml.Append("<pd:Mobile>");
            xml.Append("<pd:FormattedNumber>" + EscapeText(MobileNumber) + "</pd:FormattedNumber>");
            xml.Append("</pd:Mobile>");
            xml.Append("</idr:Binding>");

            xml.Append("<idr:Hash>");
            // The hash lets the receiving side check the mobile number in the binding against the
            // activation PIN, which is not written anywhere else in the document.
            xml.Append("<idr:HashValue>" + ComputeHash() + "</idr:HashValue>");
            xml.Append("</idr:Hash>");

            xml.Append("</idr:Confirmation>");

            return xml.ToString();
        }
    }
}
