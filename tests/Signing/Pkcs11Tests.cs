using System;
using System.Drawing;
using System.IO;
using iTextSharp.text.pdf;
using Torbenix.Tests.Pdf;
using Xunit;
using Rectangle = iTextSharp.text.Rectangle;

namespace Torbenix.Tests.DigitalSigning
{
    using Torbenix.RenmeVia.Utils.Pdf;

    /// <summary>Signing with a key on a PKCS#11 token: SoftHSM2, initialised for each test.</summary>
    public class Pkcs11Tests
    {
        private static byte[] Sign(string pin, string certsDir) =>
            Signing.Pkcs11Signature(Pdfs.Text("Contract"), SoftHsm.Library, null, SoftHsm.Label, pin, SoftHsm.KeyLabel, SoftHsm.KeyId,
                certsDir, "Token.Signature", new Bitmap(60, 20), 1, new Rectangle(50, 50, 200, 100));

        [Fact]
        public void Pkcs11Signature_SignsWithTheTokensKeyAndCompletesTheChainFromCertsDir()
        {
            var certsDir = Path.Combine(Path.GetTempPath(), "certs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(certsDir);
            File.WriteAllBytes(Path.Combine(certsDir, "ca.cer"), TestPki.Ca.GetEncoded());
            try
            {
                using (new SoftHsm(TestPki.Pfx, TestPki.Password))
                {
                    var signed = Sign(SoftHsm.Pin, certsDir);

                    Assert.True(Signing.ValidateFileSignatures(signed));
                    using (var reader = new PdfReader(signed))
                    {
                        var chain = reader.AcroFields.VerifySignature("Token_Signature").SignCertificateChain;
                        Assert.Equal(new[] { TestPki.Signer, TestPki.Ca }, chain);
                    }
                }
            }
            finally
            {
                Directory.Delete(certsDir, true);
            }
        }

        // The token's CKR_PIN_INCORRECT is raised inside Pkcs11Signature's using of the signature stamper, whose
        // closing without a signature then throws in its place: the caller gets an exception, no document.
        [Fact]
        public void Pkcs11Signature_WrongPin_GivesNoDocument()
        {
            using (new SoftHsm(TestPki.Pfx, TestPki.Password))
            {
                Assert.ThrowsAny<Exception>(() => Sign("0000", null));
            }
        }
    }
}
