/*
 * TestPki generates, once per process, a self-signed CA and a signer certified by it, each with a
 * 2048-bit RSA key. It also packs the signer's key and both certificates into a PKCS#12 blob
 * protected by Password. The Lazy field runs Make on first access, so every property and helper
 * after that reads the same certificates, keys and PFX. SignerWithKey and SignerWithoutKey create
 * a fresh X509Certificate2 on each call from those bytes.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using BcCertificate = Org.BouncyCastle.X509.X509Certificate;
using X509V3CertificateGenerator = Org.BouncyCastle.X509.X509V3CertificateGenerator;

namespace Torbenix.Tests.DigitalSigning
{
    /// <summary>A CA and a signer it certified (exportable RSA key), also as PFX, made once for the signing tests.</summary>
    internal static class TestPki
    {
        public const string Password = "secret";
        /// <summary>
        /// One SecureRandom is shared by key generation, serial numbers, signing and the PKCS#12
        /// encryption.
        /// </summary>
        private static readonly SecureRandom Random = new SecureRandom();
        private static readonly Lazy<(BcCertificate Ca, AsymmetricCipherKeyPair CaKey, BcCertificate Signer, AsymmetricCipherKeyPair SignerKey, byte[] Pfx)> Made =
            new Lazy<(BcCertificate, AsymmetricCipherKeyPair, BcCertificate, AsymmetricCipherKeyPair, byte[])>(Make);

        public static BcCertificate Ca => Made.Value.Ca;

        public static BcCertificate Signer => Made.Value.Signer;

        public static AsymmetricKeyParameter SignerKey => Made.Value.SignerKey.Private;

        /// <summary>The signer's key and certificate, with the CA certificate, as PKCS#12.</summary>
        public static byte[] Pfx => Made.Value.Pfx;

        /// <summary>The signer with its private key.</summary>
        public static X509Certificate2 SignerWithKey() => new X509Certificate2(Pfx, Password, X509KeyStorageFlags.Exportable);

        /// <summary>The signer's certificate alone, without a private key.</summary>
        public static X509Certificate2 SignerWithoutKey() => new X509Certificate2(Signer.GetEncoded());

        /// <summary>
        /// The CA is self-signed, with identical subject and issuer and its own private key. The
        /// signer is issued under the CA's name and signed with the CA key.
        /// </summary>
        private static (BcCertificate, AsymmetricCipherKeyPair, BcCertificate, AsymmetricCipherKeyPair, byte[]) Make()
        {
            var caKey = NewKey();
            var ca = Issue("CN=Torbenix Test CA", caKey.Public, "CN=Torbenix Test CA", caKey.Private, true);
            var signerKey = NewKey();
            var signer = Issue("CN=Torbenix Test Signer, O=Torbenix Tests", signerKey.Public, "CN=Torbenix Test CA", caKey.Private, false);
            var store = new Pkcs12Store();
            // The certificate chain is stored signer first, then CA, under the alias "signer".
            store.SetKeyEntry("signer", new AsymmetricKeyEntry(signerKey.Private), new[] { new X509CertificateEntry(signer), new X509CertificateEntry(ca) });
            using (var pfx = new MemoryStream())
            {
                store.Save(pfx, Password.ToCharArray(), Random);
                return (ca, caKey, signer, signerKey, pfx.ToArray());
            }
        }

        private static AsymmetricCipherKeyPair NewKey()
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(Random, 2048));
            return generator.GenerateKeyPair();
        }

        private static BcCertificate Issue(string subject, AsymmetricKeyParameter publicKey, string issuer, AsymmetricKeyParameter issuerKey, bool isCa)
        {
            var generator = new X509V3CertificateGenerator();
            // The serial number is a random 64-bit probable prime, which is always positive.
            generator.SetSerialNumber(BigInteger.ProbablePrime(64, Random));
            generator.SetSubjectDN(new X509Name(subject));
            generator.SetIssuerDN(new X509Name(issuer));
            // Backdating the start by one day makes the certificates valid immediately, even if
            // clocks differ slightly.
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(1));
            generator.SetPublicKey(publicKey);
            // BasicConstraints is critical and marks only the CA as a certification authority.
            generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(isCa));
            // The CA may sign certificates and CRLs. The signer gets digital signature and
            // non-repudiation.
            generator.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(isCa ? KeyUsage.KeyCertSign | KeyUsage.CrlSign : KeyUsage.DigitalSignature | KeyUsage.NonRepudiation));
            // Every certificate is signed with SHA-256/RSA using the issuer's key.
            return generator.Generate(new Asn1SignatureFactory("SHA256WithRSA", issuerKey, Random));
        }
    }
}
