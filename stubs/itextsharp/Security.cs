// Stand-in for iText 5's iTextSharp.text.pdf.security (signing, the PKCS#7 container, OCSP and CRL checks) and
// com.itextpdf.text.pdf.security (X509Certificate2Signature), as far as the library calls them. Signing and the
// PKCS#7 container hand the work on to iTextSharp.LGPLv2.Core, which is built on BouncyCastle 2.x; certificates,
// CRLs and OCSP responses cross between it and the library's BouncyCastle 1.9 by their DER encoding. The OCSP and
// CRL checks are done here with BouncyCastle 1.9.
extern alias lgpl;
extern alias bc2;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using L = lgpl::iTextSharp.text.pdf;
using LS = lgpl::iTextSharp.text.pdf.security;
using B2 = bc2::Org.BouncyCastle.X509;

namespace iTextSharp.text.pdf.security
{
    public enum CryptoStandard
    {
        CMS,
        CADES
    }

    /// <summary>
    /// Has no members here, unlike iText 5's, which declares GetEncoded to fetch the CRLs;
    /// SignDetached never asks a client for anything.
    /// </summary>
    public interface ICrlClient
    {
    }

    /// <summary>
    /// Empty here, where iText 5 declares GetEncoded to fetch a response; no OCSP response is ever
    /// fetched through it.
    /// </summary>
    public interface IOcspClient
    {
    }

    /// <summary>
    /// Empty here, where iText 5 declares the members that fetch a time stamp token; no time stamp
    /// is ever requested through it.
    /// </summary>
    public interface ITSAClient
    {
    }

    public interface IExternalSignatureContainer
    {
        byte[] Sign(Stream data);

        void ModifySigningDictionary(PdfDictionary signDic);
    }

    public static class DigestAlgorithms
    {
        public static byte[] Digest(Stream data, string hashAlgorithm)
        {
            using (HashAlgorithm digest = HashAlgorithm.Create(hashAlgorithm))
            {
                return digest.ComputeHash(data);
            }
        }
    }

    /// <summary>A container that signs nothing: it only puts the filter and subfilter, leaving the space blank.</summary>
    public class ExternalBlankSignatureContainer : IExternalSignatureContainer
    {
        private readonly PdfName filter;
        private readonly PdfName subFilter;

        public ExternalBlankSignatureContainer(PdfName filter, PdfName subFilter)
        {
            this.filter = filter;
            this.subFilter = subFilter;
        }

        public byte[] Sign(Stream data) => new byte[0];

        public void ModifySigningDictionary(PdfDictionary signDic)
        {
            signDic.Put(new PdfName("Filter"), filter);
            signDic.Put(new PdfName("SubFilter"), subFilter);
        }
    }

    /// <summary>Signs with a BouncyCastle private key (RSA, DSA or EC).</summary>
    public class PrivateKeySignature : IExternalSignature
    {
        private readonly ICipherParameters key;
        private readonly string hashAlgorithm;
        private readonly string encryptionAlgorithm;

        public PrivateKeySignature(ICipherParameters pk, string hashAlgorithm)
        {
            key = pk;
            this.hashAlgorithm = Bc.DigestName(hashAlgorithm);
            encryptionAlgorithm = pk is RsaKeyParameters ? "RSA" : pk is DsaKeyParameters ? "DSA" : pk is ECKeyParameters ? "ECDSA"
                : throw new ArgumentException("Unknown key algorithm: " + pk?.GetType().Name);
        }

        public byte[] Sign(byte[] message)
        {
            ISigner signer = SignerUtilities.GetSigner(hashAlgorithm + "with" + encryptionAlgorithm);
            signer.Init(true, key);
            signer.BlockUpdate(message, 0, message.Length);
            return signer.GenerateSignature();
        }

        public string GetHashAlgorithm() => hashAlgorithm;

        public string GetEncryptionAlgorithm() => encryptionAlgorithm;
    }

    public static class MakeSignature
    {
        /// <summary>
        /// crlList, ocspClient and tsaClient are ignored and nulls go to LGPLv2.Core instead, so
        /// the signature carries no CRLs, no OCSP response and no time stamp, where iText 5 embeds
        /// what the clients give.
        /// </summary>
        public static void SignDetached(PdfSignatureAppearance sap, IExternalSignature externalSignature, ICollection<X509Certificate> chain,
            ICollection<ICrlClient> crlList, IOcspClient ocspClient, ITSAClient tsaClient, int estimatedSize, CryptoStandard sigtype) =>
            LS.MakeSignature.SignDetached(sap.A, new Signature(externalSignature), chain.Select(Bc.ToBc2).ToList(), null, null, null, estimatedSize, Bc.ToLgpl(sigtype));

        public static void SignExternalContainer(PdfSignatureAppearance sap, IExternalSignatureContainer externalSignatureContainer, int estimatedSize) =>
            LS.MakeSignature.SignExternalContainer(sap.A, new Container(externalSignatureContainer), estimatedSize);

        public static void SignDeferred(PdfReader reader, string fieldName, Stream outs, IExternalSignatureContainer externalSignatureContainer) =>
            LS.MakeSignature.SignDeferred(reader.R, fieldName, outs, new Container(externalSignatureContainer));

        private class Signature : LS.IExternalSignature
        {
            private readonly IExternalSignature signature;

            public Signature(IExternalSignature signature)
            {
                this.signature = signature;
            }

            public string GetEncryptionAlgorithm() => signature.GetEncryptionAlgorithm();

            public string GetHashAlgorithm() => signature.GetHashAlgorithm();

            public byte[] Sign(byte[] message) => signature.Sign(message);
        }

        private class Container : LS.IExternalSignatureContainer
        {
            private readonly IExternalSignatureContainer container;

            public Container(IExternalSignatureContainer container)
            {
                this.container = container;
            }

            public void ModifySigningDictionary(L.PdfDictionary signDic) => container.ModifySigningDictionary(new PdfDictionary(signDic));

            public byte[] Sign(Stream data) => container.Sign(data);
        }
    }

    /// <summary>A PKCS#7 (CMS) signature container: built for external signing, or read from a signed document.</summary>
    public class PdfPKCS7
    {
        internal readonly L.PdfPkcs7 P;

        internal PdfPKCS7(L.PdfPkcs7 pkcs7)
        {
            P = pkcs7;
        }

        // Only the external-signing form is called (no private key); the signature value comes by SetExternalDigest.
        public PdfPKCS7(ICipherParameters privKey, ICollection<X509Certificate> certChain, string hashAlgorithm, bool hasRSAdata)
            : this(new L.PdfPkcs7(certChain.Select(Bc.ToBc2).ToList(), hashAlgorithm, hasRSAdata))
        {
        }

        public virtual X509Certificate SigningCertificate => Bc.FromBc2(P.SigningCertificate);

        public virtual X509Certificate[] SignCertificateChain => P.SignCertificateChain.Select(Bc.FromBc2).ToArray();

        public virtual DateTime SignDate => P.SignDate;

        public virtual BasicOcspResp Ocsp => P.Ocsp == null ? null : new BasicOcspResp(Org.BouncyCastle.Asn1.Ocsp.BasicOcspResponse.GetInstance(P.Ocsp.GetEncoded()));

        // LGPLv2.Core reads no CRLs from a PKCS#7 signature: those of its revocationInfoArchival attribute are read here.
        internal byte[] Contents;

        public virtual ICollection<X509Crl> CRLs =>
            (P.CrLs?.Cast<B2.X509Crl>().Select(c => new X509CrlParser().ReadCrl(c.GetEncoded())) ?? Enumerable.Empty<X509Crl>()).Concat(ArchivedCrls()).ToList();

        private IEnumerable<X509Crl> ArchivedCrls()
        {
            Org.BouncyCastle.Asn1.Cms.Attribute archival = null;
            try
            {
                archival = Contents == null ? null : new Org.BouncyCastle.Cms.CmsSignedData(Contents).GetSignerInfos().GetSigners()
                    .Cast<Org.BouncyCastle.Cms.SignerInformation>().First().SignedAttributes?[new Org.BouncyCastle.Asn1.DerObjectIdentifier("1.2.840.113583.1.1.8")];
            }
            catch (Org.BouncyCastle.Cms.CmsException)
            {
                // not a CMS signature (adbe.x509.rsa_sha1)
            }

            if (archival == null)
            {
                yield break;
            }

            foreach (Org.BouncyCastle.Asn1.Asn1Encodable entry in Org.BouncyCastle.Asn1.Asn1Sequence.GetInstance(archival.AttrValues[0]))
            {
                Org.BouncyCastle.Asn1.Asn1TaggedObject tagged = Org.BouncyCastle.Asn1.Asn1TaggedObject.GetInstance(entry);
                if (tagged.TagNo == 0)
                {
                    foreach (Org.BouncyCastle.Asn1.Asn1Encodable crl in Org.BouncyCastle.Asn1.Asn1Sequence.GetInstance(tagged.GetObject()))
                    {
                        yield return new X509Crl(Org.BouncyCastle.Asn1.X509.CertificateList.GetInstance(crl));
                    }
                }
            }
        }

        public byte[] getAuthenticatedAttributeBytes(byte[] secondDigest, byte[] ocsp, ICollection<byte[]> crlBytes, CryptoStandard sigtype) =>
            P.GetAuthenticatedAttributeBytes(secondDigest, ocsp, crlBytes, Bc.ToLgpl(sigtype));

        public void SetExternalDigest(byte[] digest, byte[] rsaData, string digestEncryptionAlgorithm) => P.SetExternalDigest(digest, rsaData, digestEncryptionAlgorithm);

        /// <summary>
        /// tsaClient is ignored and null is passed on, so no time stamp token is added, unlike
        /// iText 5, which asks the client for one.
        /// </summary>
        public byte[] GetEncodedPKCS7(byte[] secondDigest, ITSAClient tsaClient, byte[] ocsp, ICollection<byte[]> crlBytes, CryptoStandard sigtype) =>
            P.GetEncodedPkcs7(secondDigest, null, ocsp, crlBytes, Bc.ToLgpl(sigtype));

        public virtual bool Verify() => P.Verify();

        /// <summary>An ECDSA signature of a document, which LGPLv2.Core cannot read, read with BouncyCastle 1.9;
        /// null for any other signature.</summary>
        internal static PdfPKCS7 ReadEcdsa(L.PdfDictionary signature, byte[] document)
        {
            L.PdfArray range = signature.GetAsArray(L.PdfName.Byterange);
            byte[] signed = Enumerable.Range(0, range.Size / 2)
                .SelectMany(i => document.Skip(range.GetAsNumber(2 * i).IntValue).Take(range.GetAsNumber(2 * i + 1).IntValue)).ToArray();
            Org.BouncyCastle.Cms.CmsSignedData cms = new Org.BouncyCastle.Cms.CmsSignedData(
                new Org.BouncyCastle.Cms.CmsProcessableByteArray(signed), signature.GetAsString(L.PdfName.Contents).GetOriginalBytes());
            Org.BouncyCastle.Cms.SignerInformation signer = cms.GetSignerInfos().GetSigners().Cast<Org.BouncyCastle.Cms.SignerInformation>().First();
            return signer.EncryptionAlgOid.StartsWith("1.2.840.10045.") ? new EcdsaPKCS7(cms, signer, signature.GetAsString(L.PdfName.M) is L.PdfString m ? L.PdfDate.Decode(m.ToString()) : DateTime.MinValue) : null;
        }

        private class EcdsaPKCS7 : PdfPKCS7
        {
            private readonly Org.BouncyCastle.Cms.CmsSignedData cms;
            private readonly Org.BouncyCastle.Cms.SignerInformation signer;
            private readonly List<X509Certificate> certificates;

            public EcdsaPKCS7(Org.BouncyCastle.Cms.CmsSignedData cms, Org.BouncyCastle.Cms.SignerInformation signer, DateTime signDate) : base((L.PdfPkcs7)null)
            {
                this.cms = cms;
                this.signer = signer;
                certificates = cms.GetCertificates("Collection").GetMatches(null).Cast<X509Certificate>().ToList();
                SignDate = signDate;
            }

            public override X509Certificate SigningCertificate => certificates.Cast<X509Certificate>().FirstOrDefault(c => signer.SignerID.Match(c));

            // The signer, then each issuer found among the certificates.
            public override X509Certificate[] SignCertificateChain
            {
                get
                {
                    List<X509Certificate> chain = new List<X509Certificate> { SigningCertificate };
                    X509Certificate issuer;
                    while (!chain.Last().IssuerDN.Equivalent(chain.Last().SubjectDN) &&
                           (issuer = certificates.FirstOrDefault(c => !chain.Contains(c) && c.SubjectDN.Equivalent(chain.Last().IssuerDN))) != null)
                    {
                        chain.Add(issuer);
                    }

                    return chain.ToArray();
                }
            }

            public override DateTime SignDate { get; }

            /// <summary>
            /// No OCSP response is read for an ECDSA signature, unlike iText 5, which takes one
            /// from the signature's revocation archive attribute.
            /// </summary>
            public override BasicOcspResp Ocsp => null;

            /// <summary>
            /// Only the CRLs stored in the CMS structure itself; those in the
            /// revocationInfoArchival attribute, which the base class's CRLs also reads and iText 5
            /// includes, are left out for an ECDSA signature.
            /// </summary>
            public override ICollection<X509Crl> CRLs => cms.GetCrls("Collection").GetMatches(null).Cast<X509Crl>().ToList();

            public override bool Verify()
            {
                try
                {
                    return signer.Verify(SigningCertificate);
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }
    }

    /// <summary>
    /// No members here, where iText 5's CertificateVerifier checks the certificate's validity dates
    /// and hands on to a next verifier; here it is only passed to the verifiers' constructors,
    /// which drop it.
    /// </summary>
    public class CertificateVerifier
    {
    }

    /// <summary>One successful check of a certificate, as the verifiers report it.</summary>
    public class VerificationOK
    {
        private readonly X509Certificate certificate;
        private readonly Type verifierClass;
        private readonly string message;

        public VerificationOK(X509Certificate certificate, Type verifierClass, string message)
        {
            this.certificate = certificate;
            this.verifierClass = verifierClass;
            this.message = message;
        }

        public override string ToString() => (certificate == null ? "" : certificate.SubjectDN + " verified with " + verifierClass.Name + ": ") + message;
    }

    /// <summary>Checks a certificate against the OCSP responses at hand.</summary>
    public class OcspVerifier
    {
        private readonly List<BasicOcspResp> ocsps;

        /// <summary>
        /// The verifier argument is not kept, so nothing runs after this check, unlike iText 5,
        /// where each verifier also calls the next one and adds its results to its own.
        /// </summary>
        public OcspVerifier(CertificateVerifier verifier, List<BasicOcspResp> ocsps)
        {
            this.ocsps = ocsps ?? new List<BasicOcspResp>();
        }

        /// <summary>Gives one result for a response that is signed by the issuer (or a responder it certified),
        /// names the certificate, and finds it good, or revoked only after the date; none otherwise.</summary>
        public List<VerificationOK> Verify(X509Certificate signCert, X509Certificate issuerCert, DateTime signDate)
        {
            List<VerificationOK> result = new List<VerificationOK>();
            if (issuerCert == null)
            {
                return result;
            }

            foreach (BasicOcspResp ocsp in ocsps.Where(o => IsSignedByIssuer(o, issuerCert)))
            {
                foreach (SingleResp single in ocsp.Responses)
                {
                    CertificateID id = single.GetCertID();
                    if (!new CertificateID(id.HashAlgOid, issuerCert, signCert.SerialNumber).Equals(id) ||
                        signDate > (single.NextUpdate?.Value ?? single.ThisUpdate))
                    {
                        continue;
                    }

                    object status = single.GetCertStatus();
                    if (status == CertificateStatus.Good || status is RevokedStatus revoked && revoked.RevocationTime > signDate)
                    {
                        result.Add(new VerificationOK(signCert, GetType(), "Valid OCSPs Found: 1"));
                    }
                }
            }

            return result;
        }

        private static bool IsSignedByIssuer(BasicOcspResp ocsp, X509Certificate issuerCert)
        {
            try
            {
                if (ocsp.Verify(issuerCert.GetPublicKey()))
                {
                    return true;
                }
            }
            catch (Exception)
            {
            }

            foreach (X509Certificate responder in ocsp.GetCerts() ?? new X509Certificate[0])
            {
                try
                {
                    responder.Verify(issuerCert.GetPublicKey());
                    if (ocsp.Verify(responder.GetPublicKey()))
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                }
            }

            return false;
        }
    }

    /// <summary>Checks a certificate against the CRLs at hand.</summary>
    public class CrlVerifier
    {
        private readonly List<X509Crl> crls;

        /// <summary>
        /// As with OcspVerifier, the verifier argument is dropped, so Verify gives only this
        /// class's own CRL results and calls no further verifier, unlike iText 5.
        /// </summary>
        public CrlVerifier(CertificateVerifier verifier, List<X509Crl> crls)
        {
            this.crls = crls ?? new List<X509Crl>();
        }

        /// <summary>Gives one result for a CRL of the issuer, signed by it and current at the date, that does not
        /// list the certificate as revoked by then; none otherwise.</summary>
        public List<VerificationOK> Verify(X509Certificate signCert, X509Certificate issuerCert, DateTime signDate)
        {
            List<VerificationOK> result = new List<VerificationOK>();
            foreach (X509Crl crl in crls.Where(c => c.IssuerDN.Equivalent(signCert.IssuerDN)))
            {
                try
                {
                    if (issuerCert != null)
                    {
                        crl.Verify(issuerCert.GetPublicKey());
                    }
                }
                catch (Exception)
                {
                    continue;
                }

                if (signDate > (crl.NextUpdate?.Value ?? crl.ThisUpdate))
                {
                    continue;
                }

                X509CrlEntry entry = crl.GetRevokedCertificate(signCert.SerialNumber);
                if (entry == null || entry.RevocationDate > signDate)
                {
                    result.Add(new VerificationOK(signCert, GetType(), "Valid CRLs found: 1"));
                }
            }

            return result;
        }
    }

    /// <summary>Crossing between the library's BouncyCastle 1.9 and LGPLv2.Core's BouncyCastle 2.x, and names.</summary>
    internal static class Bc
    {
        internal static B2.X509Certificate ToBc2(X509Certificate certificate) => new B2.X509CertificateParser().ReadCertificate(certificate.GetEncoded());

        internal static X509Certificate FromBc2(B2.X509Certificate certificate) => certificate == null ? null : new X509CertificateParser().ReadCertificate(certificate.GetEncoded());

        internal static LS.CryptoStandard ToLgpl(CryptoStandard standard) => standard == CryptoStandard.CADES ? LS.CryptoStandard.Cades : LS.CryptoStandard.Cms;

        // "SHA-256", "SHA256", "sha256" → "SHA256", the name BouncyCastle and LGPLv2.Core know.
        internal static string DigestName(string name) => name.Replace("-", "").ToUpperInvariant();
    }
}

namespace com.itextpdf.text.pdf.security
{
    using iTextSharp.text.pdf.security;

    /// <summary>Signs with the private key of a .NET certificate (hands on to LGPLv2.Core's X509Certificate2Signature).</summary>
    public class X509Certificate2Signature : IExternalSignature
    {
        private readonly LS.X509Certificate2Signature signature;

        public X509Certificate2Signature(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate, string hashAlgorithm)
        {
            signature = new LS.X509Certificate2Signature(certificate, hashAlgorithm);
        }

        public byte[] Sign(byte[] message) => signature.Sign(message);

        public string GetHashAlgorithm() => signature.GetHashAlgorithm();

        public string GetEncryptionAlgorithm() => signature.GetEncryptionAlgorithm();
    }
}
