// Stand-in for A-Trust's services: the a.sign Seal Qualified service (POST {base}/Sign/{id}: a hash signed with
// the EC seal key, the request signed with an authentication certificate it issued) and the identification
// service (GET {base}/Certificate, POST {base}/Identification: an encrypted, XML-signed identity record).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace SigningServices;

static class ATrust
{
    static readonly System.Text.Json.JsonSerializerOptions Exact = new();

    static IResult Fail(int status, string message) => Results.Json(new { Error = message }, Exact, statusCode: status);

    public static JsonObject MapSeal(WebApplication app, Pki pki, string url)
    {
        var auth = pki.Issue("CN=Seal Authentication, O=Local Signing Services", RSA.Create(2048), X509KeyUsageFlags.DigitalSignature, Pki.ClientAuth);
        var sealKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var seal = pki.Issue("CN=Local Qualified Seal, O=Local Signing Services", sealKey);
        app.MapPost("/SealQualified/v1/Sign/{id}", async (HttpRequest request) =>
        {
            var body = await JsonNode.ParseAsync(request.Body);
            if ((string)body["AuthSerial"] != Pki.Serial(auth)) return Fail(403, "Unknown authentication certificate.");
            if ((string)body["HashSignatureMechanism"] != "SHA256withRSA") return Fail(400, "Unsupported HashSignatureMechanism.");
            var hash = Convert.FromBase64String((string)body["Hash"]);
            if (hash.Length != 32) return Fail(400, "Hash must be 32 bytes.");
            if (!auth.GetRSAPublicKey().VerifyData(hash, Convert.FromBase64String((string)body["HashSignature"]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return Fail(403, "HashSignature does not verify.");
            return Results.Json(new { Signature = Convert.ToBase64String(sealKey.SignHash(hash, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) }, Exact);
        });
        var where = pki.SavePfx("seal-auth.pfx", auth);
        where["url"] = url + "/SealQualified/v1";
        where["sealCertificate"] = pki.Save("seal.cer", seal.RawData);
        return where;
    }

    public static JsonObject MapIdentification(WebApplication app, Pki pki, string url)
    {
        var key = RSA.Create(2048);
        var encryption = pki.Issue("CN=Identification Encryption, O=Local Signing Services", key, X509KeyUsageFlags.KeyEncipherment);
        var partner = pki.Issue("CN=Identification Partner, O=Local Signing Services", RSA.Create(2048));
        var records = new ConcurrentQueue<string>();
        app.MapGet("/ident/Certificate", () => Results.Bytes(encryption.RawData, "application/pkix-cert"));
        app.MapPost("/ident/Identification", async (HttpRequest request) =>
        {
            var body = new MemoryStream();
            await request.Body.CopyToAsync(body);
            var payload = body.ToArray();
            var n = key.KeySize / 8;
            if (payload.Length < n + 16) return Fail(400, "Payload too short.");
            string xml;
            try
            {
                // AES-256-GCM with 16 zero bytes as IV (which .NET's AesGcm does not take), the key RSA-OAEP-wrapped last.
                var aesKey = key.Decrypt(payload[^n..], RSAEncryptionPadding.OaepSHA1);
                var cipher = CipherUtilities.GetCipher("AES/GCM/NoPadding");
                cipher.Init(false, new ParametersWithIV(new KeyParameter(aesKey), new byte[16]));
                xml = Encoding.UTF8.GetString(cipher.DoFinal(payload[..^n]));
            }
            catch (Exception e) when (e is CryptographicException or Org.BouncyCastle.Crypto.InvalidCipherTextException)
            {
                return Fail(400, "Payload cannot be decrypted: " + e.Message);
            }
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(xml);
            var signature = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl).OfType<XmlElement>().FirstOrDefault();
            if (signature == null) return Fail(400, "Record is not signed.");
            var signed = new SignedXml(doc);
            signed.LoadXml(signature);
            var signer = signed.KeyInfo.OfType<KeyInfoX509Data>().SelectMany(d => d.Certificates.Cast<X509Certificate2>()).FirstOrDefault();
            if (signer?.Thumbprint != partner.Thumbprint) return Fail(403, "Record not signed by the registered partner certificate.");
            if (!signed.CheckSignature(signer, true)) return Fail(403, "Record signature does not verify.");
            if (doc.DocumentElement.LocalName != "Confirmation" || doc.DocumentElement.NamespaceURI != "http://reference.e-government.gv.at/namespace/idconfirmation#")
                return Fail(400, "Record is no identity confirmation.");
            records.Enqueue(xml);
            return Results.Ok();
        });
        // Test-only: the records received so far.
        app.MapGet("/_stub/identifications", () => Results.Json(records.ToArray()));
        var where = pki.SavePfx("ident-partner.pfx", partner);
        where["url"] = url + "/ident";
        where["records"] = url + "/_stub/identifications";
        return where;
    }
}
