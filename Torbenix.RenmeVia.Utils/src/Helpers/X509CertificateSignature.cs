using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Math;

namespace Torbenix.RenmeVia.Utils.Helpers
{
    /// <summary>
    /// Signs with the private key of a .NET certificate through the key's own provider (RSA or ECDSA, whatever
    /// store or device holds it), for iTextSharp's external signing.
    /// </summary>
    public class X509CertificateSignature : IExternalSignature
    {
        private readonly X509Certificate2 _certificate;
        private readonly string _hashAlgorithm;
        private readonly string _encryptionAlgorithm;

        public X509CertificateSignature(X509Certificate2 certificate, string hashAlgorithm)
        {
            _certificate = certificate ?? throw new ArgumentNullException(nameof(certificate));
            if (!certificate.HasPrivateKey)
            {
                throw new ArgumentException("Certificate \"" + certificate.Subject + "\" contains no private key!", nameof(certificate));
            }

            // "SHA-256" and "SHA256" both name SHA-256
            _hashAlgorithm = hashAlgorithm.Replace("-", "").ToUpperInvariant();
            _encryptionAlgorithm = certificate.PublicKey.Oid.Value == X9ObjectIdentifiers.IdECPublicKey.Id ? "ECDSA" : "RSA";
        }

        public byte[] Sign(byte[] message)
        {
            var hashAlgorithm = new HashAlgorithmName(_hashAlgorithm);
            if (_encryptionAlgorithm == "RSA")
            {
                using (var rsa = _certificate.GetRSAPrivateKey())
                {
                    return rsa.SignData(message, hashAlgorithm, RSASignaturePadding.Pkcs1);
                }
            }

            // .NET gives R||S; a CMS signature holds the DER sequence of both
            byte[] signature;
            using (var ecdsa = _certificate.GetECDsaPrivateKey())
            {
                signature = ecdsa.SignData(message, hashAlgorithm);
            }

            var half = signature.Length / 2;
            return new DerSequence(new DerInteger(new BigInteger(1, signature, 0, half)), new DerInteger(new BigInteger(1, signature, half, half))).GetDerEncoded();
        }

        public string GetHashAlgorithm() => _hashAlgorithm;

        public string GetEncryptionAlgorithm() => _encryptionAlgorithm;
    }
}
