/*
 * Collects validation data for every signature of the stamped document and writes it as a new DSS
 * dictionary into the catalog. AddLtvData walks each signature's certificate chain, fetching a
 * missing issuer through its AIA CA Issuers address. For each certificate below a self-issued one,
 * it asks the OCSP responders and downloads the CRLs. Everything gathered goes into three lists
 * shared by all signatures, kept free of byte-identical duplicates, which then become arrays of
 * stream objects. Failed downloads are logged and only leave that item out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Common.Logging;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;

namespace Torbenix.RenmeVia.Utils.Pdf.Helpers
{
    /// <summary>
    /// Makes the signatures of a document verifiable in the long term: fetches the OCSP responses and CRLs of each
    /// signature's certificate chain from the addresses the certificates name (AIA, CRL distribution points) and adds
    /// them, with the issuer certificates fetched on the way, to the document security store (DSS) of the catalog.
    /// </summary>
    public class AdobeLtvEnabling
    {
        private static readonly ILog LOGGER = LogManager.GetLogger(typeof(AdobeLtvEnabling));

        private readonly PdfStamper stamper;
        /// <summary>
        /// Shared across all signatures, so a certificate, response or CRL common to several chains
        /// is stored only once.
        /// </summary>
        private readonly List<byte[]> certs = new List<byte[]>();
        private readonly List<byte[]> ocsps = new List<byte[]>();
        private readonly List<byte[]> crls = new List<byte[]>();

        public AdobeLtvEnabling(PdfStamper stamper)
        {
            this.stamper = stamper;
        }

        /// <summary>
        /// Must run while the stamper is still open, since it adds objects through its writer.
        /// </summary>
        public void AddLtvData()
        {
            var fields = stamper.Reader.AcroFields;
            foreach (var name in fields.GetSignatureNames())
            {
                LOGGER.Debug("  Collecting validation data of signature \"" + name + "\"...");
                var chain = fields.VerifySignature(name).SignCertificateChain.ToList();
                // Walks upward from the signer's certificate and stops at the first self-issued
                // one (issuer DN equal to subject DN), which gets no data. For example, with
                // [signer, intermediate] and no root: at i=0 the signer is checked against the
                // intermediate. At i=1 the root is fetched and appended, and the intermediate is
                // checked against it. At i=2 the loop stops at the root.
                for (var i = 0; i < chain.Count && !chain[i].IssuerDN.Equivalent(chain[i].SubjectDN); i++)
                {
                    var certificate = chain[i];
                    // The last certificate has no issuer in the chain yet, and the OCSP request
                    // needs one.
                    if (i + 1 == chain.Count)
                    {
                        // Urls and Select are lazy, so addresses are tried in order and
                        // downloading stops at the first one that returns data.
                        var issuer = Urls(certificate, AccessDescription.IdADCAIssuers).Select(Fetch).FirstOrDefault(c => c != null);
                        if (issuer == null)
                        {
                            LOGGER.Warn("    No issuer certificate found for \"" + certificate.SubjectDN + "\".");
                            // Without an issuer this chain's walk ends here, so this certificate
                            // gets neither OCSP nor CRL data.
                            break;
                        }

                        // Appending the issuer lets the loop reach it in the next round.
                        chain.Add(new X509CertificateParser().ReadCertificate(issuer));
                        Add(certs, issuer);
                    }

                    AddOcsp(certificate, chain[i + 1]);
                    foreach (var crl in CrlUrls(certificate).Select(Fetch).Where(c => c != null))
                    {
                        Add(crls, crl);
                    }
                }
            }

            var dss = new PdfDictionary();
            dss.Put(new PdfName("Certs"), Streams(certs));
            dss.Put(new PdfName("OCSPs"), Streams(ocsps));
            dss.Put(new PdfName("CRLs"), Streams(crls));
            var catalog = stamper.Reader.Catalog;
            catalog.Put(new PdfName("DSS"), stamper.Writer.AddToBody(dss, false).IndirectReference);
            // Marks the changed catalog to be written, so the stamper's output carries the DSS
            // reference.
            stamper.MarkUsed(catalog);
            LOGGER.Debug($"  Added {certs.Count} certificates, {ocsps.Count} OCSP responses and {crls.Count} CRLs to the document.");
        }

        private void AddOcsp(X509Certificate certificate, X509Certificate issuer)
        {
            var generator = new OcspReqGenerator();
            // The OCSP certificate ID uses SHA-1 hashes of the issuer's name and key, plus the
            // certificate's serial number.
            generator.AddRequest(new CertificateID(CertificateID.HashSha1, issuer, certificate.SerialNumber));
            var request = generator.Generate().GetEncoded();
            foreach (var url in Urls(certificate, AccessDescription.IdADOcsp))
            {
                try
                {
                    using (var client = new WebClient())
                    {
                        client.Headers[HttpRequestHeader.ContentType] = "application/ocsp-request";
                        var response = client.UploadData(url, request);
                        // Only a response with status Successful is kept, and it ends the search.
                        // That status describes the responder's answer, not whether the
                        // certificate is unrevoked. Any other status, or an exception, moves on to
                        // the next address.
                        if (new OcspResp(response).Status == OcspRespStatus.Successful)
                        {
                            Add(ocsps, response);
                            return;
                        }
                    }
                }
                catch (Exception e)
                {
                    LOGGER.Warn("    No OCSP response from " + url + ": " + e.Message);
                }
            }
        }

        private static IEnumerable<string> Urls(X509Certificate certificate, DerObjectIdentifier method)
        {
            var value = certificate.GetExtensionValue(X509Extensions.AuthorityInfoAccess);
            if (value == null)
            {
                return Enumerable.Empty<string>();
            }

            // Only URI locations are kept; a certificate without an AIA extension yields no
            // addresses.
            return AuthorityInformationAccess.GetInstance(X509ExtensionUtilities.FromExtensionValue(value)).GetAccessDescriptions()
                .Where(d => d.AccessMethod.Equals(method))
                .Select(d => Uri(d.AccessLocation))
                .Where(u => u != null);
        }

        private static IEnumerable<string> CrlUrls(X509Certificate certificate)
        {
            var value = certificate.GetExtensionValue(X509Extensions.CrlDistributionPoints);
            if (value == null)
            {
                return Enumerable.Empty<string>();
            }

            // Only distribution points given by a full name are read; relative names and points
            // without a name are skipped.
            return CrlDistPoint.GetInstance(X509ExtensionUtilities.FromExtensionValue(value)).GetDistributionPoints()
                .Where(p => p.DistributionPointName?.PointType == DistributionPointName.FullName)
                .SelectMany(p => GeneralNames.GetInstance(p.DistributionPointName.Name).GetNames())
                .Select(Uri)
                .Where(u => u != null);
        }

        /// <summary>
        /// Returns null for any non-URI general name; the callers filter these out.
        /// </summary>
        private static string Uri(GeneralName name) =>
            name.TagNo == GeneralName.UniformResourceIdentifier ? DerIA5String.GetInstance(name.Name).GetString() : null;

        /// <summary>
        /// Only a WebException is caught and turned into null; other exceptions reach the caller.
        /// </summary>
        private static byte[] Fetch(string url)
        {
            try
            {
                using (var client = new WebClient())
                {
                    return client.DownloadData(url);
                }
            }
            catch (WebException e)
            {
                LOGGER.Warn("    Nothing fetched from " + url + ": " + e.Message);
                return null;
            }
        }

        private static void Add(List<byte[]> list, byte[] data)
        {
            // Compares contents byte by byte, so the same data fetched twice is added only once.
            if (!list.Any(d => d.SequenceEqual(data)))
            {
                list.Add(data);
            }
        }

        /// <summary>
        /// Each item becomes its own indirect stream object, and the array holds references to
        /// those objects.
        /// </summary>
        private PdfArray Streams(IEnumerable<byte[]> data)
        {
            var array = new PdfArray();
            foreach (var bytes in data)
            {
                array.Add(stamper.Writer.AddToBody(new PdfStream(bytes), false).IndirectReference);
            }

            return array;
        }
    }
}
