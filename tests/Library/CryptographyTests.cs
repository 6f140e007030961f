/*
 * Tests the Cryptography helpers: random passwords, password-based symmetric round trips, SHA-256
 * of a stream, RSA public-key encryption and certificate inspection. The static constructor runs
 * once and builds everything the certificate tests share: a 1024-bit RSA key pair, a self-signed
 * certificate for it, and a PKCS#12 blob holding both under the password "secret". The public-key
 * test decrypts with the shared private key. The inspection test reads the shared certificate and
 * PFX, so changing their names, validity or password changes what those asserts expect.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Torbenix.RenmeVia.Utils.Security;
using Xunit;

namespace Torbenix.Tests.Library
{
    public class CryptographyTests
    {
        /// <summary>
        /// Shared by the certificate, the PFX and the decrypting engine in
        /// PublicKeyEncryptionIsDecryptedWithThePrivateKey, so all three use the same RSA keys.
        /// </summary>
        private static readonly AsymmetricCipherKeyPair Keys;
        private static readonly Org.BouncyCastle.X509.X509Certificate Certificate;
        private static readonly byte[] Pfx;

        static CryptographyTests()
        {
            var keyGenerator = new RsaKeyPairGenerator();
            keyGenerator.Init(new KeyGenerationParameters(new SecureRandom(), 1024));
            Keys = keyGenerator.GenerateKeyPair();
            var name = new X509Name("CN=Torbenix Test");
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.One);
            // Issuer and subject are the same name, so the certificate is self-signed and both DN
            // lines in CertificatesAreDescribed read "CN=Torbenix Test".
            generator.SetIssuerDN(name);
            generator.SetSubjectDN(name);
            // The validity runs from a day back to a day ahead of the test run, which keeps "Is
            // Valid Now: True" holding whenever the tests start.
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddDays(1));
            generator.SetPublicKey(Keys.Public);
            Certificate = generator.Generate(new Asn1SignatureFactory("SHA256WithRSA", Keys.Private));
            var store = new Pkcs12StoreBuilder().Build();
            // The private key is stored with a one-certificate chain under the alias "key".
            store.SetKeyEntry("key", new AsymmetricKeyEntry(Keys.Private), new[] { new X509CertificateEntry(Certificate) });
            using (var stream = new MemoryStream())
            {
                // This password must match the one CertificatesAreDescribed passes, while "wrong"
                // must fail to open the store.
                store.Save(stream, "secret".ToCharArray(), new SecureRandom());
                Pfx = stream.ToArray();
            }
        }

        [Fact]
        public void RandomPasswordUsesOnlyAllowedCharacters()
        {
            // A two-character alphabet makes any stray character easy to detect across 40
            // characters.
            string password = Cryptography.GenerateRandomPassword(40, "ab");
            Assert.Equal(40, password.Length);
            Assert.True(password.All(c => c == 'a' || c == 'b'));
        }

        [Fact]
        public void SymmetricEncryptionRoundTrips()
        {
            // The non-ASCII letters check that text encoding survives encryption and decryption.
            string cipher = Cryptography.EncryptPbkdf2("Grüße, Welt", "pw");
            Assert.NotEqual("Grüße, Welt", cipher);
            Assert.Equal("Grüße, Welt", Cryptography.DecryptPbkdf2(cipher, "pw"));

            byte[] salt = { 1, 2, 3, 4, 5, 6, 7, 8, 9 };
            cipher = Cryptography.EncryptRijndael("Grüße, Welt", "pw", salt);
            // The same text and password with the explicit salt give a different ciphertext than
            // the overload without a salt, so decrypting needs the same salt again.
            Assert.NotEqual(cipher, Cryptography.EncryptRijndael("Grüße, Welt", "pw"));
            Assert.Equal("Grüße, Welt", Cryptography.DecryptRijndael(cipher, "pw", salt));
        }

        [Fact]
        public void Sha256OfAFile()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "abc");
            // The digest of "abc" is the well-known SHA-256 test value, compared as lower-case hex
            // with the dashes from BitConverter removed.
            using (var stream = File.OpenRead(path))
                Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad",
                    BitConverter.ToString(Cryptography.ComputeSHA256Hash(stream)).Replace("-", "").ToLower());
            File.Delete(path);
        }

        [Fact]
        public void PublicKeyEncryptionIsDecryptedWithThePrivateKey()
        {
            byte[] sessionKey = { 10, 20, 30, 40, 50 };
            // The BouncyCastle certificate is handed over as DER bytes wrapped in a .NET
            // X509Certificate2.
            byte[] encrypted = Cryptography.EncryptPublic(sessionKey, new X509Certificate2(Certificate.GetEncoded()));

            // A PKCS#1 v1.5 RSA decryptor with the private key recovers the session key only if
            // EncryptPublic used the certificate's public key with that padding.
            var engine = new Pkcs1Encoding(new RsaEngine());
            engine.Init(false, Keys.Private);
            Assert.Equal(sessionKey, engine.ProcessBlock(encrypted, 0, encrypted.Length));
            // A null certificate gives null rather than an exception.
            Assert.Null(Cryptography.EncryptPublic(sessionKey, null));
        }

        [Fact]
        public void CertificatesAreDescribed()
        {
            // The description starts with the subject line and then the issuer line, joined by
            // Environment.NewLine.
            Assert.StartsWith("Subject DN: CN=Torbenix Test" + Environment.NewLine + "Issuer DN: CN=Torbenix Test",
                Cryptography.InspectSigningCertificate(Pfx, "secret"));
            Assert.Contains("Is Valid Now: True", Cryptography.InspectEncryptionCertificate(Certificate.GetEncoded()));
            // A wrong PFX password gives null instead of throwing.
            Assert.Null(Cryptography.InspectSigningCertificate(Pfx, "wrong"));
        }
    }
}
