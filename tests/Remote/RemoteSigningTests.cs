/*
 * Covers three remote flows: uploading an identity record, the full call order of a
 * credential-based signing client, and the JSON of an identity assertion. The first two talk to
 * test services from SigningServices. They use CaptureLog, which swaps a type's static logger for
 * a capturing one, to check that personal data and one-time passwords stay out of the log. The
 * identity test also runs a one-shot local HTTP server to make an upload fail. The assertion test
 * makes no service call and inspects only the serialized JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Common.Logging.Simple;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torbenix.RenmeVia.Utils.Pdf.ExternalSignature.ATrust;
using Torbenix.RenmeVia.Utils.Pdf.ExternalSignature.PrimeSign;
using Torbenix.RenmeVia.Utils.Pdf.ExternalSignature.QuoVadis;
using Torbenix.RenmeVia.Utils.Pdf.ExternalSignature.QuoVadis.Models;
using Xunit;

namespace Torbenix.Tests.Remote
{
    public class RemoteSigningTests
    {
        [Fact]
        public void ATrustIdentityRecordArrivesSignedAndARefusalGivesFalse()
        {
            using (var services = new SigningServices("ident", "seal"))
            {
                var ident = services.Where["ident"];
                // The family name contains '&', so the uploaded record must arrive XML-escaped.
                var xml = new IdentityData
                {
                    GivenName = "Erika", FamilyName = "Muster & Sohn", Sex = IdenitySex.Female, DateOfBirth = new DateTime(1980, 3, 7),
                    MobileNumber = "+436641234567", ActivationPin = "4711", EMailAddress = "erika@example.org", CountryCode = "at", PostalCode = 1010
                }.BuildXml("http://127.0.0.1/back");

                // Each upload gives its connection back (two per host are allowed); the record stays out of the log.
                var workflow = new Workflow((string)ident["url"], File.ReadAllBytes((string)ident["pfx"]), (string)ident["password"]);
                // Only the uploads run under the capturing logger, so any line they log containing
                // the given name fails the test.
                var log = CaptureLog(typeof(Workflow), () =>
                {
                    for (int i = 0; i < 3; i++)
                        Assert.True(workflow.InsertIdentityRecord(xml));
                });
                Assert.DoesNotContain(log, line => line.Contains("Erika"));
                // The service lists the received records as a JSON array of strings, so three
                // uploads must give three entries.
                var records = JArray.Parse(new WebClient().DownloadString((string)ident["records"]));
                Assert.Equal(3, records.Count);
                var record = (string)records[0];
                Assert.Contains("<pd:FamilyName>Muster &amp; Sohn</pd:FamilyName>", record);
                Assert.Contains("<pd:PostalCode>1010</pd:PostalCode>", record);
                // The hash value is the base64 SHA-256 of the UTF-8 mobile number followed
                // directly by the activation PIN, with no separator.
                Assert.Contains("<idr:HashValue>" + Convert.ToBase64String(System.Security.Cryptography.SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("+4366412345674711"))), record);

                // The seal's authentication certificate is not the partner certificate the service knows.
                var seal = services.Where["seal"];
                // Uploading with the seal's certificate must give false, not throw.
                Assert.False(new Workflow((string)ident["url"], File.ReadAllBytes((string)seal["pfx"]), (string)seal["password"]).InsertIdentityRecord(xml));

                // A service that hands out its certificate and then refuses the upload's connection
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                // The real certificate is fetched first, so the fake service can hand out exactly
                // what the real one does.
                var certificate = new WebClient().DownloadData((string)ident["url"] + "/Certificate");
                var serve = System.Threading.Tasks.Task.Run(() =>
                {
                    using (var client = listener.AcceptTcpClient())
                    using (var stream = client.GetStream())
                    {
                        // Reads only the request line, then answers with a fixed length and
                        // Connection: close; the listener stops afterwards, so the next connection
                        // to that port is refused.
                        new StreamReader(stream).ReadLine();
                        var head = Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {certificate.Length}\r\nConnection: close\r\n\r\n");
                        stream.Write(head, 0, head.Length);
                        stream.Write(certificate, 0, certificate.Length);
                    }
                    listener.Stop();
                });
                Assert.False(new Workflow("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port, File.ReadAllBytes((string)ident["pfx"]), (string)ident["password"]).InsertIdentityRecord(xml));
                // Waiting surfaces any exception from the server task before the test ends.
                serve.Wait();
            }
        }

        /// <summary>The messages that the type's logger writes during the action.</summary>
        internal static List<string> CaptureLog(Type type, Action action)
        {
            // The target type must have a static field named LOGGER, public or not; otherwise
            // field is null and the call throws.
            var field = type.GetField("LOGGER", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
            var logger = field.GetValue(null);
            var capture = new CapturingLoggerFactoryAdapter();
            // The original logger is restored in finally, even when the action throws, so later
            // code sees it again.
            field.SetValue(null, capture.GetLogger(type));
            try
            {
                action();
            }
            finally
            {
                field.SetValue(null, logger);
            }

            // Rendered messages include their formatted arguments, so values passed to the logger
            // are covered by the checks.
            return capture.LoggerEvents.Select(e => e.RenderedMessage).ToList();
        }

        [Fact]
        public void QuoVadisCallOrderEndsInASignedDocumentAndAWrongOtpFails()
        {
            using (var services = new SigningServices("quovadis"))
            {
                var qv = services.Where["quovadis"];
                var client = new QuoVadisSignature((string)qv["pdfUrl"], (string)qv["authUrl"], (string)qv["clientId"], (string)qv["clientSecret"]);
                // The calls run in this order: client token, credentials, sending the OTP, user
                // token, registering and uploading the document, authorizing, signing the hash and
                // embedding.
                client.GetClientToken();
                // a second credential on the same client goes to the collection as the first did
                client.AddCredentials(new AddCredentialsModel { profileId = "qualified", username = "max", password = "secret-0", distinguishedName = new AddCredentialsModel.DistinguishedName { commonName = "Max Muster" } });
                var credential = client.AddCredentials(new AddCredentialsModel
                {
                    profileId = "qualified", username = "erika", password = "secret-1", mobile = "+436641234567",
                    distinguishedName = new AddCredentialsModel.DistinguishedName { commonName = "Erika Muster", givenName = "Erika", surname = "Muster", countryName = "AT" }
                });
                client.SendOTP(new SendOTPModel { appName = "Torbenix", reference = "test" });
                // The test service exposes the OTP sent for a credential under the otp URL
                // followed by the credential id.
                var otp = new WebClient().DownloadString((string)qv["otp"] + credential.credentialId);
                client.GetUserToken();
                var document = client.RegisterDocument(new RegisterDocumentModel
                {
                    hashAlgorithm = "SHA256",
                    signatureAppearance = new RegisterDocumentModel.SignatureAppearance
                    {
                        reason = "Approval", signatureText1 = "Erika Muster",
                        signatureRectangle = new RegisterDocumentModel.SignatureRectangle { page = 1, x = 20, y = 20, w = 200, h = 60 }
                    }
                });
                var upload = client.UploadDocument(Pdf.Pdfs.Text("Contract"), document.documentId);
                var hashes = new List<string> { upload.hash };

                // Adding one modulo 1000000 and padding to six digits always gives a different OTP
                // of the same format: "999999" becomes "000000", and "012345" becomes "012346".
                var wrongOtp = ((int.Parse(otp) + 1) % 1000000).ToString("D6");
                var log = CaptureLog(typeof(QuoVadisSignature), () => Assert.ThrowsAny<Exception>(() => client.AuthorizeCredential(new AuthorizeCredentialModel { numSignatures = 1, hashValues = hashes, otp = wrongOtp })));
                // The failing call must not log the OTP it was given.
                Assert.DoesNotContain(log, line => line.Contains(wrongOtp));
                // The right OTP yields the SAD that authorizes signing the uploaded hash.
                var sad = client.AuthorizeCredential(new AuthorizeCredentialModel { numSignatures = 1, hashValues = hashes, otp = otp }).sad;
                var signatures = client.SignHashes(new SignHashesModel { sad = sad, hashValues = hashes, hashAlgorithm = "2.16.840.1.101.3.4.2.1", signingAlgorithm = "1.2.840.113549.1.1.1" });
                // The first returned signature is embedded into the document that the upload
                // result refers to.
                var pdf = client.EmbedSignature(new EmbedSignatureModel { signature = signatures[0] }, upload);

                Assert.Contains("CN=Erika Muster", SigningServices.AssertSigned(pdf).SubjectDN.ToString());
            }
        }

        [Fact]
        public void PrimeSignAssertionCarriesTheFilesSha256Hashes()
        {
            var assertion = AssertionData.CreateTestData("+436641234567");
            assertion.AddFile(Encoding.ASCII.GetBytes("scan"), "passport", "image/jpeg");

            // Only the serialized request is inspected.
            var json = JsonConvert.SerializeObject(new RequestData { RegistrationAuthority = "RA", Assertion = assertion });

            // The file's hash appears under "SHA-256 Hashes" as lowercase hex, keyed by its name
            // plus an extension matching image/jpeg, while the raw file data is left out of the
            // JSON.
            Assert.Contains("\"SHA-256 Hashes\":{\"passport.jpeg\":\"59ad1b2fc74287ded1bba7af67765d23ad4a49f1ae51902cc2ed3f8ebee96cfa\"}", json);
            Assert.DoesNotContain("FilesData", json);
            // Identified is serialized as a UTC timestamp to the second with a trailing Z, and
            // DateOfIssue as a date only.
            Assert.Matches("\"Identified\":\"\\d{4}-\\d\\d-\\d\\dT\\d\\d:\\d\\d:\\d\\dZ\"", json);
            Assert.Matches("\"DateOfIssue\":\"\\d{4}-\\d\\d-\\d\\d\"", json);
        }
    }
}
