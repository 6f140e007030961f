// Stand-in for a certificate authority's revocation services: an OCSP responder (RFC 6960, POST {base}/ocsp),
// its CRL distribution point (RFC 5280, GET {base}/crl) and its certificate (GET {base}/ca.cer). It issues two
// signer certificates whose AIA and CRL distribution point name these addresses, one good and one revoked.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using X509Extension = System.Security.Cryptography.X509Certificates.X509Extension;
using BcExtension = Org.BouncyCastle.Asn1.X509.X509Extension;

namespace SigningServices;

static class Revocation
{
    public static JsonObject Map(WebApplication app, Pki pki, string url)
    {
        X509Extension[] Pointers() => new X509Extension[]
        {
            new X509AuthorityInformationAccessExtension(new[] { url + "/ocsp" }, new[] { url + "/ca.cer" }),
            CertificateRevocationListBuilder.BuildCrlDistributionPointExtension(new[] { url + "/crl" })
        };
        var good = pki.Issue("CN=Good Signer, O=Local Signing Services", RSA.Create(2048), extensions: Pointers());
        var revoked = pki.Issue("CN=Revoked Signer, O=Local Signing Services", RSA.Create(2048), extensions: Pointers());
        var revokedSerial = new BigInteger(1, revoked.SerialNumberBytes.ToArray());
        var revokedAt = DateTime.UtcNow.AddMinutes(-1);
        var ca = DotNetUtilities.FromX509Certificate(pki.Ca);
        var signer = new Asn1SignatureFactory("SHA256WithRSA", DotNetUtilities.GetRsaKeyPair(pki.Ca.GetRSAPrivateKey()).Private);

        var crlGenerator = new X509V2CrlGenerator();
        crlGenerator.SetIssuerDN(ca.SubjectDN);
        crlGenerator.SetThisUpdate(DateTime.UtcNow.AddMinutes(-1));
        crlGenerator.SetNextUpdate(DateTime.UtcNow.AddDays(7));
        crlGenerator.AddCrlEntry(revokedSerial, revokedAt, CrlReason.KeyCompromise);
        crlGenerator.AddExtension(X509Extensions.CrlNumber, false, new CrlNumber(BigInteger.One));
        // The CRL is encoded once at start and served unchanged for the whole run, whereas a real
        // CA issues a new one before its next update time, which here lies seven days ahead.
        var crl = crlGenerator.Generate(signer).GetEncoded();

        app.MapGet("/crl", () => Results.Bytes(crl, "application/pkix-crl"));
        app.MapGet("/ca.cer", () => Results.Bytes(pki.Ca.RawData, "application/pkix-cert"));
        app.MapPost("/ocsp", async (HttpRequest request) =>
        {
            using var body = new MemoryStream();
            await request.Body.CopyToAsync(body);
            OcspReq ocspRequest;
            try { ocspRequest = new OcspReq(body.ToArray()); }
            catch (Exception) { return Results.Bytes(new OCSPRespGenerator().Generate(OCSPRespGenerator.MalformedRequest, null).GetEncoded(), "application/ocsp-response"); }
            var generator = new BasicOcspRespGenerator(new RespID(ca.SubjectDN));
            foreach (var single in ocspRequest.GetRequestList())
            {
                var id = single.GetCertID();
                var status = !id.MatchesIssuer(ca) ? new UnknownStatus()
                    : id.SerialNumber.Equals(revokedSerial) ? new RevokedStatus(revokedAt, CrlReason.KeyCompromise) : CertificateStatus.Good;
                generator.AddResponse(id, status, DateTime.UtcNow, DateTime.UtcNow.AddDays(1), null);
            }
            var nonce = ocspRequest.RequestExtensions?.GetExtension(OcspObjectIdentifiers.PkixOcspNonce);
            if (nonce != null) generator.SetResponseExtensions(new X509Extensions(new Dictionary<Org.BouncyCastle.Asn1.DerObjectIdentifier, BcExtension> { [OcspObjectIdentifiers.PkixOcspNonce] = nonce }));
            var basic = generator.Generate(signer, new[] { ca }, DateTime.UtcNow);
            return Results.Bytes(new OCSPRespGenerator().Generate(OCSPRespGenerator.Successful, basic).GetEncoded(), "application/ocsp-response");
        });
        var where = new JsonObject { ["url"] = url, ["good"] = pki.SavePfx("good.pfx", good), ["revoked"] = pki.SavePfx("revoked.pfx", revoked) };
        return where;
    }
}
