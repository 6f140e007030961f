// Stand-in for Net.Pkcs11Interop.PDF's Pkcs11RsaSignature, HashAlgorithm and CertUtils (not served here):
// signs with an RSA key on a PKCS#11 token and reads its certificates; hands the work on to Pkcs11Interop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using iTextSharp.text.pdf.security;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Net.Pkcs11Interop.PDF
{
    public enum HashAlgorithm
    {
        SHA1,
        SHA256,
        SHA384,
        SHA512
    }

    public class Pkcs11RsaSignature : IExternalSignature, IDisposable
    {
        private readonly Pkcs11InteropFactories _factories = new Pkcs11InteropFactories();
        private readonly IPkcs11Library _library;
        private readonly ISession _session;
        private readonly IObjectHandle _privateKey;
        private readonly byte[] _certificate;
        private readonly HashAlgorithm _hashAlgorithm;

        public Pkcs11RsaSignature(string libraryPath, string tokenSerial, string tokenLabel, string pin,
            string ckaLabel, string ckaId, HashAlgorithm hashAlgorithm)
        {
            _hashAlgorithm = hashAlgorithm;
            _library = _factories.Pkcs11LibraryFactory.LoadPkcs11Library(_factories, libraryPath, AppType.MultiThreaded);
            try
            {
                ISlot slot = _library.GetSlotList(SlotsType.WithTokenPresent).FirstOrDefault(s =>
                {
                    ITokenInfo info = s.GetTokenInfo();
                    return (string.IsNullOrEmpty(tokenSerial) || info.SerialNumber == tokenSerial) &&
                           (string.IsNullOrEmpty(tokenLabel) || info.Label == tokenLabel);
                }) ?? throw new TokenNotFoundException("No token with serial \"" + tokenSerial + "\" and label \"" + tokenLabel + "\"");
                _session = slot.OpenSession(SessionType.ReadOnly);
                _session.Login(CKU.CKU_USER, pin);

                _privateKey = FindObjects(CKO.CKO_PRIVATE_KEY, ckaLabel, ckaId).FirstOrDefault()
                              ?? throw new ObjectNotFoundException("No private key with label \"" + ckaLabel + "\" and id \"" + ckaId + "\"");
                IObjectHandle certificate = FindObjects(CKO.CKO_CERTIFICATE, ckaLabel, ckaId).FirstOrDefault()
                                            ?? throw new ObjectNotFoundException("No certificate with label \"" + ckaLabel + "\" and id \"" + ckaId + "\"");
                _certificate = ReadValue(certificate);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public byte[] GetSigningCertificate()
        {
            return _certificate;
        }

        public List<byte[]> GetAllCertificates()
        {
            return FindObjects(CKO.CKO_CERTIFICATE, null, null).Select(ReadValue).ToList();
        }

        public byte[] Sign(byte[] message)
        {
            // CKM_RSA_PKCS signs the DER DigestInfo of the message's digest, made here
            string name = GetHashAlgorithm();
            byte[] digest = DigestUtilities.CalculateDigest(name, message);
            byte[] digestInfo = new DigestInfo(new AlgorithmIdentifier(DigestUtilities.GetObjectIdentifier(name), DerNull.Instance), digest).GetDerEncoded();
            using (IMechanism mechanism = _factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS))
            {
                return _session.Sign(mechanism, _privateKey, digestInfo);
            }
        }

        public string GetHashAlgorithm()
        {
            return _hashAlgorithm.ToString();
        }

        public string GetEncryptionAlgorithm()
        {
            return "RSA";
        }

        public void Dispose()
        {
            if (_session != null)
            {
                try
                {
                    _session.Logout();
                }
                catch (Pkcs11Exception)
                {
                    // not logged in
                }

                _session.Dispose();
            }

            _library?.Dispose();
        }

        private List<IObjectHandle> FindObjects(CKO objectClass, string ckaLabel, string ckaId)
        {
            var template = new List<IObjectAttribute> { _factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, objectClass) };
            if (!string.IsNullOrEmpty(ckaLabel))
            {
                template.Add(_factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, ckaLabel));
            }

            if (!string.IsNullOrEmpty(ckaId))
            {
                template.Add(_factories.ObjectAttributeFactory.Create(CKA.CKA_ID, ConvertUtils.HexStringToBytes(ckaId)));
            }

            return _session.FindAllObjects(template);
        }

        private byte[] ReadValue(IObjectHandle handle)
        {
            return _session.GetAttributeValue(handle, new List<CKA> { CKA.CKA_VALUE })[0].GetValueAsByteArray();
        }
    }

    public class TokenNotFoundException : Exception
    {
        public TokenNotFoundException(string message) : base(message)
        {
        }
    }

    public class ObjectNotFoundException : Exception
    {
        public ObjectNotFoundException(string message) : base(message)
        {
        }
    }

    public static class CertUtils
    {
        /// <summary>The chain from the signing certificate up to a self-signed one, as far as the given certificates reach.</summary>
        public static ICollection<X509Certificate> BuildCertPath(byte[] signingCertificate, List<byte[]> otherCertificates)
        {
            var parser = new X509CertificateParser();
            List<X509Certificate> others = otherCertificates.Select(c => parser.ReadCertificate(c)).ToList();
            var path = new List<X509Certificate> { parser.ReadCertificate(signingCertificate) };
            X509Certificate current = path[0];
            while (!current.IssuerDN.Equivalent(current.SubjectDN))
            {
                X509Certificate issuer = others.FirstOrDefault(c => !path.Contains(c) && c.SubjectDN.Equivalent(current.IssuerDN) && IsSignedBy(current, c));
                if (issuer == null)
                {
                    break;
                }

                path.Add(issuer);
                current = issuer;
            }

            return path;
        }

        private static bool IsSignedBy(X509Certificate certificate, X509Certificate issuer)
        {
            try
            {
                certificate.Verify(issuer.GetPublicKey());
                return true;
            }
            catch (GeneralSecurityException)
            {
                return false;
            }
            catch (CryptographicException)
            {
                return false;
            }
        }
    }
}
