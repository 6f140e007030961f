/*
 * Builds a detached CMS SignedData around a signature value produced elsewhere, for ECDSA as well
 * as RSA keys. The caller first takes getAuthenticatedAttributeBytes for the document digest and
 * has those bytes signed. It then passes the signature and key type to SetExternalDigest, and
 * finally calls GetEncodedPKCS7 with the same digest and standard. Both calls rebuild the signed
 * attributes from their inputs, so any difference between them leaves the stored signature
 * covering other bytes. The first certificate of the chain is treated as the signer's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Ess;
using Org.BouncyCastle.Asn1.Nist;
using PkcsObjectIdentifiers = Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Attribute = Org.BouncyCastle.Asn1.Cms.Attribute;

namespace Torbenix.RenmeVia.Utils.Pdf.ExternalSignature.ATrust.SealQualified
{
    /// <summary>
    /// The detached PKCS#7 (CMS) container of iTextSharp's PdfPKCS7 for an externally made signature, adapted to
    /// support ECDSA: the signed attributes (content type, message digest and, for CAdES, the signing certificate)
    /// are given out to be signed, and the container is built around the signature value received.
    /// </summary>
    public class PdfPKCS7Mod
    {
        /// <summary>
        /// Kept in the given order; index 0 must be the signer's certificate, because the
        /// SignerInfo and the CAdES signing-certificate hash both use it.
        /// </summary>
        private readonly IList<X509Certificate> _chain;
        private readonly DerObjectIdentifier _digestOid;
        /// <summary>
        /// Both this and the OID below stay null until SetExternalDigest is called, which must come
        /// before GetEncodedPKCS7.
        /// </summary>
        private byte[] _signature;
        private DerObjectIdentifier _encryptionOid;

        public PdfPKCS7Mod(ICipherParameters privKey, ICollection<X509Certificate> certChain, string hashAlgorithm, bool hasRSAdata)
        {
            _chain = certChain.ToList();
            // Hyphens are dropped, so "SHA-256" and "SHA256" resolve to the same OID. This OID
            // names the message digest algorithm, hashes the signer certificate for CAdES and
            // selects the ECDSA signature OID.
            _digestOid = new DerObjectIdentifier(DigestUtilities.GetObjectIdentifier(hashAlgorithm.Replace("-", "")).Id);
        }

        public byte[] getAuthenticatedAttributeBytes(byte[] secondDigest, byte[] ocsp, ICollection<byte[]> crlBytes, CryptoStandard sigtype)
        {
            // The bytes to sign are the DER encoding of the attributes as a SET, which is the form
            // a CMS verifier re-derives from the SignerInfo.
            return GetAuthenticatedAttributes(secondDigest, sigtype).GetEncoded(Asn1Encodable.Der);
        }

        public void SetExternalDigest(byte[] digest, byte[] rsaData, string digestEncryptionAlgorithm)
        {
            // Despite the parameter name, this is the finished signature value, stored unchanged
            // as the SignerInfo's signature.
            _signature = digest;
            switch (digestEncryptionAlgorithm)
            {
                case "RSA":
                    _encryptionOid = PkcsObjectIdentifiers.RsaEncryption;
                    break;
                // For example, a SHA-384 digest OID gives ecdsa-with-SHA384; any digest OID other
                // than SHA-512 and SHA-384 gives ecdsa-with-SHA256.
                case "ECDSA":
                    // ecdsa-with-SHAxxx for the digest in use, as CMS readers know it
                    _encryptionOid = _digestOid.Equals(NistObjectIdentifiers.IdSha512) ? X9ObjectIdentifiers.ECDsaWithSha512
                        : _digestOid.Equals(NistObjectIdentifiers.IdSha384) ? X9ObjectIdentifiers.ECDsaWithSha384 : X9ObjectIdentifiers.ECDsaWithSha256;
                    break;
                default:
                    // Only "RSA" and "ECDSA" are accepted, the two values
                    // X509CertificateSignature.GetEncryptionAlgorithm returns.
                    throw new ArgumentException("Unknown key algorithm " + digestEncryptionAlgorithm);
            }
        }

        public byte[] GetEncodedPKCS7(byte[] secondDigest, ITSAClient tsaClient, byte[] ocsp, ICollection<byte[]> crlBytes, CryptoStandard sigtype)
        {
            // The signer is identified by the issuer and serial number of the first chain
            // certificate.
            var signingCertificate = _chain[0].CertificateStructure;
            var digestAlgorithm = new AlgorithmIdentifier(_digestOid, DerNull.Instance);
            var signerInfo = new SignerInfo(
                new SignerIdentifier(new IssuerAndSerialNumber(signingCertificate.Issuer, signingCertificate.SerialNumber)),
                digestAlgorithm,
                GetAuthenticatedAttributes(secondDigest, sigtype),
                // ECDSA parameters are left out, RSA has an explicit NULL
                _encryptionOid == PkcsObjectIdentifiers.RsaEncryption ? new AlgorithmIdentifier(_encryptionOid, DerNull.Instance) : new AlgorithmIdentifier(_encryptionOid),
                new DerOctetString(_signature),
                null);
            // Data content with no encapsulated content makes the signature detached; every chain
            // certificate is included and no CRLs are.
            var signedData = new SignedData(
                new DerSet(digestAlgorithm),
                new ContentInfo(CmsObjectIdentifiers.Data, null),
                new DerSet(_chain.Select(c => (Asn1Encodable) c.CertificateStructure).ToArray()),
                null,
                new DerSet(signerInfo));
            // The SignedData is wrapped in an outer ContentInfo of type SignedData and DER
            // encoded.
            return new ContentInfo(CmsObjectIdentifiers.SignedData, signedData).GetEncoded(Asn1Encodable.Der);
        }

        private Asn1Set GetAuthenticatedAttributes(byte[] secondDigest, CryptoStandard sigtype)
        {
            var attributes = new Asn1EncodableVector(
                new Attribute(CmsAttributes.ContentType, new DerSet(CmsObjectIdentifiers.Data)),
                new Attribute(CmsAttributes.MessageDigest, new DerSet(new DerOctetString(secondDigest))));
            // CAdES adds a signing-certificate-v2 attribute holding the signer certificate's hash
            // under the same digest algorithm, which binds that certificate to the signature.
            if (sigtype == CryptoStandard.CADES)
            {
                var certificateHash = DigestUtilities.CalculateDigest(_digestOid, _chain[0].GetEncoded());
                var certificateId = new EssCertIDv2(new AlgorithmIdentifier(_digestOid), certificateHash);
                attributes.Add(new Attribute(PkcsObjectIdentifiers.IdAASigningCertificateV2, new DerSet(new SigningCertificateV2(new[] { certificateId }))));
            }

            return new DerSet(attributes);
        }
    }
}
