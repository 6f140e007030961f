// Stand-in for QuoVadis' remote signing services: the authorization service (OAuth2 tokens, credentials with
// their own key, OTP, authorize, signHash under {base}/auth) and the PDF service (register, upload, embed under
// {base}/pdf), which prepares the signature field and embeds the CMS built around the returned signature.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Asn1;

namespace SigningServices;

static class QuoVadis
{
    const int Reserve = 16384;

    class Credential
    {
        public string Id, UserId, Password, Otp;
        public DateTime OtpExpiry;
        public X509Certificate2 Certificate;
    }

    class Authorization
    {
        public string CredentialId;
        public HashSet<string> Hashes;
        public int Left;
        public DateTime Expiry;
    }

    class Document
    {
        public HashAlgorithmName Hash;
        public JsonNode Appearance;
        public PdfSignatureAppearance Signature;
        public MemoryStream Output;
        public Asn1Set Attributes;
        public byte[] ToSign;
    }

    static IResult Fail(int status, string code, string message) => Results.Json(new { message, statusCode = status, code }, statusCode: status);

    public static JsonObject Map(WebApplication app, Pki pki, string url)
    {
        string clientId = "torbenix-" + Pki.Secret()[..8], clientSecret = Pki.Secret();
        var tokens = new ConcurrentDictionary<string, string>(); // token -> "service" or the credential id
        var credentials = new ConcurrentDictionary<string, Credential>();
        var authorizations = new ConcurrentDictionary<string, Authorization>();
        var documents = new ConcurrentDictionary<string, Document>();
        string Token(HttpRequest request) => request.Headers.Authorization.ToString() is var a && a.StartsWith("Bearer ") && tokens.TryGetValue(a[7..], out var scope) ? scope : null;
        string Issue(string scope) { var token = Pki.Secret(); tokens[token] = scope; return token; }

        app.MapPost("/auth/oauth2/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (form["client_id"] != clientId || form["client_secret"] != clientSecret) return Fail(401, "invalid_client", "Unknown client.");
            var scope = (string)form["scope"];
            // The answer gives the token an hour's lifetime, but tokens are never removed from the
            // table, so here they stay valid until the process ends, while an OAuth2 server
            // refuses a token once its expires_in has passed.
            if (form["grant_type"] == "client_credentials" && scope == "service") return Results.Json(new { access_token = Issue("service"), token_type = "Bearer", expires_in = 3600, scope });
            var user = credentials.Values.FirstOrDefault(c => c.UserId == form["username"] && c.Password == form["password"]);
            if (form["grant_type"] == "password" && scope == "credential" && user != null) return Results.Json(new { access_token = Issue(user.Id), token_type = "Bearer", expires_in = 3600, scope });
            return Fail(400, "invalid_grant", "Grant not allowed.");
        });
        app.MapPost("/auth/ssa/credentials/{**path}", async (HttpRequest request, string path) =>
        {
            var token = Token(request);
            var body = await JsonNode.ParseAsync(request.Body);
            var parts = (path ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                if (token != "service") return Fail(401, "invalid_token", "A client token is needed.");
                var dn = new X500DistinguishedNameBuilder();
                var name = body?["distinguishedName"];
                foreach (var (oid, field) in new[] { ("2.5.4.6", "countryName"), ("2.5.4.4", "surname"), ("2.5.4.42", "givenName"), ("2.5.4.65", "pseudonym"), ("2.5.4.3", "commonName") })
                    if ((string)name?[field] is { Length: > 0 } value) dn.Add(oid, value, oid == "2.5.4.6" ? System.Formats.Asn1.UniversalTagNumber.PrintableString : null);
                var credential = new Credential { Id = Guid.NewGuid().ToString("N"), UserId = "user-" + Pki.Secret()[..10], Password = (string)body?["password"] };
                try { credential.Certificate = pki.Issue(dn.Build(), RSA.Create(2048)); }
                catch (CryptographicException) { return Fail(400, "invalid_request", "No usable distinguished name."); }
                if (string.IsNullOrEmpty(credential.Password)) return Fail(400, "invalid_request", "A password is needed.");
                credentials[credential.Id] = credential;
                return Results.Json(new { credentialId = credential.Id, userId = credential.UserId, created = DateTime.UtcNow });
            }
            if (parts.Length != 2 || !credentials.TryGetValue(parts[0], out var cred)) return Fail(404, "invalid_request", "Unknown credential or action.");
            switch (parts[1])
            {
                case "sendOTP":
                    if (token != "service") return Fail(401, "invalid_token", "A client token is needed.");
                    cred.Otp = RandomNumberGenerator.GetInt32(1000000).ToString("D6");
                    cred.OtpExpiry = DateTime.UtcNow.AddMinutes(5);
                    return Results.Json(new { otpId = Pki.Secret(), retriesLeft = 1, state = "SENT", notBefore = DateTime.UtcNow, notAfter = cred.OtpExpiry });
                case "authorize":
                    if (token != cred.Id) return Fail(401, "invalid_token", "A user token for this credential is needed.");
                    if (cred.Otp == null || (string)body?["otp"] != cred.Otp || DateTime.UtcNow > cred.OtpExpiry) return Fail(401, "invalid_otp", "Wrong or expired OTP.");
                    cred.Otp = null;
                    var hashes = body["hashValues"]?.AsArray().Select(h => (string)h).ToHashSet() ?? new HashSet<string>();
                    var sad = Pki.Secret();
                    authorizations[sad] = new Authorization { CredentialId = cred.Id, Hashes = hashes, Left = (int)body["numSignatures"], Expiry = DateTime.UtcNow.AddMinutes(5) };
                    return Results.Json(new { sad, expiresIn = 300 });
                case "signHash":
                    if (token != cred.Id) return Fail(401, "invalid_token", "A user token for this credential is needed.");
                    var values = body?["hashValues"]?.AsArray().Select(h => (string)h).ToList() ?? new List<string>();
                    if ((string)body?["sad"] is not { } s || !authorizations.TryGetValue(s, out var authorization) || authorization.CredentialId != cred.Id
                        || DateTime.UtcNow > authorization.Expiry || values.Count > authorization.Left || !values.All(authorization.Hashes.Contains))
                        return Fail(403, "invalid_sad", "The hashes are not authorized.");
                    var hash = Pki.Hash((string)body["hashAlgorithm"]);
                    if (hash == null || (string)body["signingAlgorithm"] is not ("1.2.840.113549.1.1.1" or "1.2.840.113549.1.1.11" or "1.2.840.113549.1.1.12" or "1.2.840.113549.1.1.13"))
                        return Fail(400, "invalid_request", "Unsupported hash or signing algorithm.");
                    authorization.Left -= values.Count;
                    return Results.Json(values.Select(v => Convert.ToBase64String(cred.Certificate.GetRSAPrivateKey().SignHash(Convert.FromBase64String(v), hash.Value, RSASignaturePadding.Pkcs1))));
            }
            return Fail(404, "invalid_request", "Unknown action.");
        });
        // Test-only: the OTP that the real service sends to the credential's mobile number.
        app.MapGet("/_stub/otp/{id}", (string id) => credentials.TryGetValue(id, out var c) && c.Otp != null ? Results.Text(c.Otp) : Results.NotFound());

        app.MapPost("/pdf/documents", async (HttpRequest request) =>
        {
            if (Token(request) != "service") return Fail(401, "invalid_token", "A client token is needed.");
            var body = await JsonNode.ParseAsync(request.Body);
            if (Pki.Hash((string)body?["hashAlgorithm"]) is not { } hash) return Fail(400, "invalid_request", "Unsupported hash algorithm.");
            var id = Guid.NewGuid().ToString("N");
            documents[id] = new Document { Hash = hash, Appearance = body["signatureAppearance"] };
            return Results.Json(new { documentId = id });
        });
        app.MapPost("/pdf/documents/{id}", async (HttpRequest request, string id) =>
        {
            if (Token(request) != "service") return Fail(401, "invalid_token", "A client token is needed.");
            if (!documents.TryGetValue(id, out var document) || document.Signature != null) return Fail(404, "invalid_request", "Unknown document.");
            var file = (await request.ReadFormAsync()).Files["file"];
            if (file == null) return Fail(400, "invalid_request", "No file part.");
            var pdf = new MemoryStream();
            await file.CopyToAsync(pdf);
            var a = document.Appearance;
            document.Output = new MemoryStream();
            var stamper = PdfStamper.CreateSignature(new PdfReader(pdf.ToArray()), document.Output, '\0');
            var signature = document.Signature = stamper.SignatureAppearance;
            var r = a?["signatureRectangle"];
            if (r != null && (int)r["w"] > 0 && (int)r["h"] > 0)
                signature.SetVisibleSignature(new Rectangle((int)r["x"], (int)r["y"], (int)r["x"] + (int)r["w"], (int)r["y"] + (int)r["h"]), Math.Max(1, (int)r["page"]), null);
            signature.Layer2Text = (string)a?["signatureText1"] + "\n" + (string)a?["signatureText2"];
            signature.CryptoDictionary = new PdfSignature(PdfName.AdobePpklite, PdfName.AdbePkcs7Detached)
            {
                Reason = (string)a?["reason"], Contact = (string)a?["contact"], Date = new PdfDate(signature.SignDate)
            };
            signature.PreClose(new System.util.NullValueDictionary<PdfName, int> { [PdfName.Contents] = Reserve * 2 + 2 });
            using var hasher = IncrementalHash.CreateHash(document.Hash);
            var (range, buffer) = (signature.RangeStream, new byte[8192]);
            for (int read; (read = range.Read(buffer, 0, buffer.Length)) > 0;) // ends with -1, not 0
                hasher.AppendData(buffer, 0, read);
            // The signer is not known yet: the attributes do not name it, so any credential can sign them.
            document.Attributes = Pki.SignedAttributes(hasher.GetHashAndReset());
            hasher.AppendData(document.Attributes.GetEncoded(Asn1Encodable.Der));
            document.ToSign = hasher.GetHashAndReset();
            return Results.Json(new { documentId = id, hash = Convert.ToBase64String(document.ToSign) });
        });
        app.MapPut("/pdf/documents/{id}", async (HttpRequest request, string id) =>
        {
            if (Token(request) != "service") return Fail(401, "invalid_token", "A client token is needed.");
            if (!documents.TryGetValue(id, out var document) || document.ToSign == null) return Fail(404, "invalid_request", "Unknown or not uploaded document.");
            var signature = Convert.FromBase64String((string)(await JsonNode.ParseAsync(request.Body))?["signature"] ?? "");
            var signer = credentials.Values.FirstOrDefault(c => c.Certificate.GetRSAPublicKey().VerifyHash(document.ToSign, signature, document.Hash, RSASignaturePadding.Pkcs1));
            if (signer == null) return Fail(400, "invalid_signature", "The signature is not one of a credential over this document.");
            var contents = new byte[Reserve];
            Pki.SignedData(document.Attributes, signature, document.Hash, signer.Certificate, pki.Ca).CopyTo(contents, 0);
            var dictionary = new PdfDictionary();
            dictionary.Put(PdfName.Contents, new PdfString(contents).SetHexWriting(true));
            document.Signature.Close(dictionary);
            documents.TryRemove(id, out _);
            return Results.Bytes(document.Output.ToArray(), "application/pdf");
        });
        return new JsonObject { ["authUrl"] = url + "/auth", ["pdfUrl"] = url + "/pdf", ["clientId"] = clientId, ["clientSecret"] = clientSecret, ["otp"] = url + "/_stub/otp/" };
    }
}
