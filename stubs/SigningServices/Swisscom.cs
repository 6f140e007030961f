// Stand-in for Swisscom's All-in Signing Service (AIS) REST interface: POST {base}/sign with a static key or an
// on-demand certificate issued for the requested DN (batch, asynchronous), and POST {base}/pending, over TLS that
// requires a client certificate from this CA. The signer's consent to an on-demand request is given by the
// service itself after the given number of pending answers, unless a test cancels it first.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;

namespace SigningServices;

static class Swisscom
{
    const string Base = "/AIS-Server/rs/v1.0", Minor = "http://ais.swisscom.ch/1.1/resultminor/";

    class Pending
    {
        public string Identity;
        public List<(string Id, byte[] Digest, HashAlgorithmName Hash)> Documents;
        public X509Certificate2 Certificate;
        public int Polls;
        public bool Cancelled;
    }

    public static void UseTls(ListenOptions listen, Pki pki) => listen.UseHttps(https =>
    {
        https.ServerCertificate = pki.Issue("CN=127.0.0.1", RSA.Create(2048), X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, Pki.ServerAuth);
        https.ClientCertificateMode = ClientCertificateMode.RequireCertificate;
        https.ClientCertificateValidation = (certificate, _, _) => pki.Issued(certificate);
    });

    static IResult Answer(JsonObject signResponse, int status = 200) => Results.Text(new JsonObject { ["SignResponse"] = signResponse }.ToJsonString(), "application/json", null, status);

    static IResult Fail(string minor, string message) => Answer(new JsonObject
    {
        ["Result"] = new JsonObject { ["ResultMajor"] = "urn:oasis:names:tc:dss:1.0:resultmajor:RequesterError", ["ResultMinor"] = Minor + minor, ["ResultMessage"] = message }
    }, 400);

    static IResult Wait(string id) => Answer(new JsonObject
    {
        ["Result"] = new JsonObject { ["ResultMajor"] = "urn:oasis:names:tc:dss:1.0:profiles:asynchronousprocessing:resultmajor:Pending" },
        ["OptionalOutputs"] = new JsonObject { ["async.ResponseID"] = id }
    });

    static IResult Signed(IEnumerable<(string Id, byte[] Digest, HashAlgorithmName Hash)> documents, X509Certificate2 signer, Pki pki) => Answer(new JsonObject
    {
        ["@Profile"] = "http://ais.swisscom.ch/1.1",
        ["Result"] = new JsonObject { ["ResultMajor"] = "urn:oasis:names:tc:dss:1.0:resultmajor:Success" },
        ["SignatureObject"] = new JsonObject { ["Other"] = new JsonObject { ["sc.SignatureObjects"] = new JsonObject { ["sc.ExtendedSignatureObject"] =
            new JsonArray(documents.Select(d => (JsonNode)new JsonObject
            {
                ["@WhichDocument"] = d.Id,
                ["Base64Signature"] = new JsonObject { ["@Type"] = "urn:ietf:rfc:3369", ["$"] = Convert.ToBase64String(Pki.Sign(d.Digest, d.Hash, signer, pki.Ca)) }
            }).ToArray()) } } }
    });

    public static JsonObject Map(WebApplication app, Pki pki, string url, int polls)
    {
        var client = pki.Issue("CN=TorbenixTest, O=Local Signing Services", RSA.Create(2048), X509KeyUsageFlags.DigitalSignature, Pki.ClientAuth);
        var staticCertificate = pki.Issue("CN=TorbenixTest Static Seal, O=Local Signing Services", RSA.Create(2048));
        var pending = new ConcurrentDictionary<string, Pending>();
        string Caller(HttpContext context) => Customer(context.Connection.ClientCertificate);
        app.MapPost(Base + "/sign", async (HttpContext context) =>
        {
            var request = (await JsonNode.ParseAsync(context.Request.Body))?["SignRequest"];
            var inputs = request?["OptionalInputs"];
            var identity = (string)inputs?["ClaimedIdentity"]?["Name"];
            var documents = new List<(string, byte[], HashAlgorithmName)>();
            var hashes = request?["InputDocuments"]?["DocumentHash"];
            foreach (var document in (hashes as JsonArray ?? new JsonArray(hashes?.DeepClone())).OfType<JsonNode>())
            {
                var hash = Pki.Hash((string)document?["dsig.DigestMethod"]?["@Algorithm"] ?? "SHA256");
                if (hash == null) return Fail("UnsupportedDigestAlgorithm", "Unknown digest method.");
                documents.Add(((string)document["@ID"] ?? documents.Count.ToString(), Convert.FromBase64String((string)document["dsig.DigestValue"]), hash.Value));
            }
            if (documents.Count == 0) return Fail("MissingDocument", "No DocumentHash given.");
            if (identity?.Split(':')[0] != Caller(context)) return Fail("InvalidClaimedIdentity", "Claimed identity does not belong to the client certificate.");
            var dn = (string)inputs["sc.CertificateRequest"]?["sc.DistinguishedName"];
            if (dn == null)
                return identity == Caller(context) + ":static" ? Signed(documents, staticCertificate, pki) : Fail("InvalidClaimedIdentity", "No static key for " + identity);
            X509Certificate2 onDemand;
            try { onDemand = pki.Issue(dn, RSA.Create(2048)); }
            catch (CryptographicException) { return Fail("InvalidDistinguishedName", "Cannot issue a certificate for " + dn); }
            var id = Guid.NewGuid().ToString("N");
            pending[id] = new Pending { Identity = identity, Documents = documents, Certificate = onDemand, Polls = polls };
            return Wait(id);
        });
        app.MapPost(Base + "/pending", async (HttpContext context) =>
        {
            var inputs = (await JsonNode.ParseAsync(context.Request.Body))?["async.PendingRequest"]?["OptionalInputs"];
            var id = (string)inputs?["async.ResponseID"];
            if (id == null || !pending.TryGetValue(id, out var request) || request.Identity != (string)inputs["ClaimedIdentity"]?["Name"])
                return Fail("InvalidResponseID", "No pending request " + id + " for this identity.");
            if (request.Cancelled)
            {
                pending.TryRemove(id, out _);
                return Fail("cancel", "The signer declined.");
            }
            if (request.Polls-- > 0) return Wait(id);
            pending.TryRemove(id, out _);
            return Signed(request.Documents, request.Certificate, pki);
        });
        // Test-only: the signer declines a pending request.
        app.MapPost("/_stub/consent/{id}/cancel", (string id) => pending.TryGetValue(id, out var request) ? Results.Ok(request.Cancelled = true) : Results.NotFound());
        var where = pki.SavePfx("ais-client.pfx", client);
        where["url"] = url + Base;
        where["cancel"] = url + "/_stub/consent/{0}/cancel";
        where["staticIdentity"] = Customer(client) + ":static";
        where["onDemandIdentity"] = Customer(client) + ":OnDemand-Qualified";
        return where;
    }

    static string Customer(X509Certificate2 certificate) => certificate.GetNameInfo(X509NameType.SimpleName, false);
}
