using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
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
                var xml = new IdentityData
                {
                    GivenName = "Erika", FamilyName = "Muster & Sohn", Sex = IdenitySex.Female, DateOfBirth = new DateTime(1980, 3, 7),
                    MobileNumber = "+436641234567", ActivationPin = "4711", EMailAddress = "erika@example.org", CountryCode = "at", PostalCode = 1010
                }.BuildXml("http://127.0.0.1/back");

                // Each upload gives its connection back (two per host are allowed).
                var workflow = new Workflow((string)ident["url"], File.ReadAllBytes((string)ident["pfx"]), (string)ident["password"]);
                for (int i = 0; i < 3; i++)
                    Assert.True(workflow.InsertIdentityRecord(xml));
                var records = JArray.Parse(new WebClient().DownloadString((string)ident["records"]));
                Assert.Equal(3, records.Count);
                var record = (string)records[0];
                Assert.Contains("<pd:FamilyName>Muster &amp; Sohn</pd:FamilyName>", record);
                Assert.Contains("<idr:HashValue>" + Convert.ToBase64String(System.Security.Cryptography.SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("+4366412345674711"))), record);

                // The seal's authentication certificate is not the partner certificate the service knows.
                var seal = services.Where["seal"];
                Assert.False(new Workflow((string)ident["url"], File.ReadAllBytes((string)seal["pfx"]), (string)seal["password"]).InsertIdentityRecord(xml));
            }
        }

        [Fact]
        public void QuoVadisCallOrderEndsInASignedDocumentAndAWrongOtpFails()
        {
            using (var services = new SigningServices("quovadis"))
            {
                var qv = services.Where["quovadis"];
                var client = new QuoVadisSignature((string)qv["pdfUrl"], (string)qv["authUrl"], (string)qv["clientId"], (string)qv["clientSecret"]);
                client.GetClientToken();
                var credential = client.AddCredentials(new AddCredentialsModel
                {
                    profileId = "qualified", username = "erika", password = "secret-1", mobile = "+436641234567",
                    distinguishedName = new AddCredentialsModel.DistinguishedName { commonName = "Erika Muster", givenName = "Erika", surname = "Muster", countryName = "AT" }
                });
                client.SendOTP(new SendOTPModel { appName = "Torbenix", reference = "test" });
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

                var wrongOtp = ((int.Parse(otp) + 1) % 1000000).ToString("D6");
                Assert.ThrowsAny<Exception>(() => client.AuthorizeCredential(new AuthorizeCredentialModel { numSignatures = 1, hashValues = hashes, otp = wrongOtp }));
                var sad = client.AuthorizeCredential(new AuthorizeCredentialModel { numSignatures = 1, hashValues = hashes, otp = otp }).sad;
                var signatures = client.SignHashes(new SignHashesModel { sad = sad, hashValues = hashes, hashAlgorithm = "2.16.840.1.101.3.4.2.1", signingAlgorithm = "1.2.840.113549.1.1.1" });
                var pdf = client.EmbedSignature(new EmbedSignatureModel { signature = signatures[0] }, upload);

                Assert.Contains("CN=Erika Muster", SigningServices.AssertSigned(pdf).SubjectDN.ToString());
            }
        }

        [Fact]
        public void PrimeSignAssertionCarriesTheFilesSha256Hashes()
        {
            var assertion = AssertionData.CreateTestData("+436641234567");
            assertion.AddFile(Encoding.ASCII.GetBytes("scan"), "passport", "image/jpeg");

            var json = JsonConvert.SerializeObject(new RequestData { RegistrationAuthority = "RA", Assertion = assertion });

            Assert.Contains("\"SHA-256 Hashes\":{\"passport.jpeg\":\"59ad1b2fc74287ded1bba7af67765d23ad4a49f1ae51902cc2ed3f8ebee96cfa\"}", json);
            Assert.DoesNotContain("FilesData", json);
            Assert.Matches("\"Identified\":\"\\d{4}-\\d\\d-\\d\\dT\\d\\d:\\d\\d:\\d\\dZ\"", json);
            Assert.Matches("\"DateOfIssue\":\"\\d{4}-\\d\\d-\\d\\d\"", json);
        }
    }
}
