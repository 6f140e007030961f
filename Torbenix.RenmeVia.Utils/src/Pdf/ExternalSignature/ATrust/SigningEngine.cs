using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using Org.BouncyCastle.X509;

namespace Torbenix.RenmeVia.Utils.Pdf.ExternalSignature.ATrust
{
    /// <summary>
    /// Makes an identity record an enveloped XML signature (XMLDSig, RSA-SHA256) whose signature value is computed
    /// outside: AddSignatureElements returns the canonical SignedInfo, which the caller signs with SHA256withRSA
    /// and hands to SetSignature.
    /// </summary>
    public class SigningEngine
    {
        private XmlDocument _document;
        private XmlElement _signatureValue;

        public void LoadIdentityXml(string identityXml)
        {
            _document = new XmlDocument { PreserveWhitespace = true };
            _document.LoadXml(identityXml);
        }

        /// <summary>
        /// Appends the Signature element (SignedInfo referencing the whole document, KeyInfo with the certificate)
        /// to the document element and returns the bytes to sign: SignedInfo in exclusive canonical form.
        /// </summary>
        public byte[] AddSignatureElements(X509Certificate certificate)
        {
            // The digest covers the document as the enveloped-signature transform leaves it, i.e. as it is now.
            var documentTransform = new XmlDsigC14NTransform();
            documentTransform.LoadInput(_document);
            string digest;
            using (var sha256 = SHA256.Create())
                digest = Convert.ToBase64String(sha256.ComputeHash((Stream)documentTransform.GetOutput(typeof(Stream))));

            var signedInfo = "<SignedInfo xmlns=\"" + SignedXml.XmlDsigNamespaceUrl + "\">"
                + "<CanonicalizationMethod Algorithm=\"" + SignedXml.XmlDsigExcC14NTransformUrl + "\" />"
                + "<SignatureMethod Algorithm=\"" + SignedXml.XmlDsigRSASHA256Url + "\" />"
                + "<Reference URI=\"\"><Transforms><Transform Algorithm=\"" + SignedXml.XmlDsigEnvelopedSignatureTransformUrl + "\" /></Transforms>"
                + "<DigestMethod Algorithm=\"" + SignedXml.XmlDsigSHA256Url + "\" /><DigestValue>" + digest + "</DigestValue></Reference>"
                + "</SignedInfo>";
            var signature = new XmlDocument { PreserveWhitespace = true };
            signature.LoadXml("<Signature xmlns=\"" + SignedXml.XmlDsigNamespaceUrl + "\">" + signedInfo + "<SignatureValue />"
                + "<KeyInfo><X509Data><X509Certificate>" + Convert.ToBase64String(certificate.GetEncoded()) + "</X509Certificate></X509Data></KeyInfo></Signature>");
            var signatureElement = (XmlElement)_document.DocumentElement.AppendChild(_document.ImportNode(signature.DocumentElement, true));
            _signatureValue = (XmlElement)signatureElement.GetElementsByTagName("SignatureValue", SignedXml.XmlDsigNamespaceUrl)[0];

            var signedInfoDocument = new XmlDocument { PreserveWhitespace = true };
            signedInfoDocument.LoadXml(signedInfo);
            var signedInfoTransform = new XmlDsigExcC14NTransform();
            signedInfoTransform.LoadInput(signedInfoDocument);
            using (var canonical = (Stream)signedInfoTransform.GetOutput(typeof(Stream)))
            using (var bytes = new MemoryStream())
            {
                canonical.CopyTo(bytes);
                return bytes.ToArray();
            }
        }

        public void SetSignature(byte[] signatureValue)
        {
            _signatureValue.InnerText = Convert.ToBase64String(signatureValue);
        }

        public string GetXml()
        {
            return _document.OuterXml;
        }
    }
}
