/*
 * Offers password-based symmetric encryption of text, random passwords, SHA-256 file hashes, RSA
 * encryption with a certificate's public key, and text summaries of certificates via BouncyCastle.
 * Each public encrypt/decrypt pair substitutes its default salt when none is given and calls a
 * private helper that creates a key deriver and engine. That helper passes them to
 * CryptSymmetrically, which draws the key and then the IV from the same deriver. Ciphertext is
 * base64 of UTF-16 text. The certificate methods catch and log every exception and return null
 * instead.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Common.Logging;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace Torbenix.RenmeVia.Utils.Security
{
    public class Cryptography
    {
        private static readonly ILog LOGGER = LogManager.GetLogger<Cryptography>();

        /// <summary>
        /// The default salt for the PBKDF2/AES pair; decrypting needs the same salt that was used
        /// for encrypting.
        /// </summary>
        private static readonly byte[] SALT_AES = new byte[]
        {
            0x00,
            0x00,
            0x00,
            0x00,
            0x00,
            0x00,
            0x00,
            0x00,
            0x00,
            0x00,
            0x00,
            0x00,
            0x00
        };

        /// <summary>
        /// The default salt for the Rijndael pair, kept separate from the AES one.
        /// </summary>
        private static readonly byte[] SALT_RIJNDAEL = new byte[]
        {
            0x00,
            0x00,
            0x00,
            0x00,
            0x00,
            0x00,
            0x00,
            0x00,
            0x00,
            0x00,
            0x00,
            0x00,
            0x00
        };

        /// <summary>
        /// Each character takes 4 fresh random bytes as a uint modulo the set length; for a
        /// 10-character set, a value of 123 picks index 3. An empty set throws
        /// DivideByZeroException, and a keylength of 0 gives an empty string.
        /// </summary>
        public static string GenerateRandomPassword(int keylength = 64,
            string allowedChars = "abcdefghijkmnopqrstuvwxyzABCDEFGHJKLMNOPQRSTUVWXYZ0123456789!@$?%*+^&_-")
        {
            var allowedCharsLength = allowedChars.Length;

            var randomString = new char[keylength];
            using (var random = RandomNumberGenerator.Create())
            {
                var randomBytes = new byte[4];
                for (var i = 0; i < keylength; i++)
                {
                    random.GetBytes(randomBytes);
                    randomString[i] = allowedChars[(int)(BitConverter.ToUInt32(randomBytes, 0) % (uint)allowedCharsLength)];
                }
            }

            return new string(randomString);
        }

        public static string EncryptPbkdf2(string clearText, string password, byte[] salt = null)
        {
            return CryptAes(clearText, password, salt ?? SALT_AES);
        }

        public static string DecryptPbkdf2(string cipherText, string password, byte[] salt = null)
        {
            // Spaces are turned back into '+' before base64 decoding, which restores ciphertext
            // whose '+' characters were turned into spaces by URL form decoding.
            return CryptAes(cipherText.Replace(" ", "+"), password, salt ?? SALT_AES, false);
        }

        public static string EncryptRijndael(string clearText, string password, byte[] salt = null)
        {
            return CryptRijndael(clearText, password, salt ?? SALT_RIJNDAEL);
        }

        public static string DecryptRijndael(string cipherText, string password, byte[] salt = null)
        {
            return CryptRijndael(cipherText, password, salt ?? SALT_RIJNDAEL, false);
        }

        private static string CryptAes(string data, string password, byte[] salt, bool encrypt = true)
        {
            // Rfc2898DeriveBytes is PBKDF2, and it uses its default iteration count and hash here.
            var keyGenerator = new Rfc2898DeriveBytes(password, salt);
            using (Aes aes = Aes.Create())
            {
                return CryptSymmetrically(data, encrypt, keyGenerator, aes);
            }
        }

        private static string CryptRijndael(string data, string password, byte[] salt, bool encrypt = true)
        {
            var keyGenerator = new PasswordDeriveBytes(password, salt);
            using (Rijndael rijndael = Rijndael.Create())
            {
                return CryptSymmetrically(data, encrypt, keyGenerator, rijndael);
            }
        }

        private static string CryptSymmetrically(string data, bool encrypt, DeriveBytes keyGenerator,
            SymmetricAlgorithm engine)
        {
            // The key (32 bytes, a 256-bit key) is taken before the IV (16 bytes, one 128-bit
            // block) from the same byte stream, so swapping the order or the sizes would derive
            // different values and existing ciphertext would no longer decrypt.
            engine.Key = keyGenerator.GetBytes(32);
            engine.IV = keyGenerator.GetBytes(16);

            var transform = encrypt ? engine.CreateEncryptor() : engine.CreateDecryptor();

            using (var memoryStream = new MemoryStream())
            {
                using (var cryptoStream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Write))
                {
                    // Encryption takes UTF-16LE bytes of the text and decryption takes the
                    // base64-decoded bytes; the output conversion below reverses whichever was
                    // used.
                    byte[] bytes = encrypt ? Encoding.Unicode.GetBytes(data) : Convert.FromBase64String(data);

                    cryptoStream.Write(bytes, 0, bytes.Length);
                    // Closing flushes the final padded block into memoryStream before it is read;
                    // with a wrong password or salt, decryption usually throws
                    // CryptographicException here.
                    cryptoStream.Close();

                    if (encrypt)
                        return Convert.ToBase64String(memoryStream.ToArray());
                    else
                        return Encoding.Unicode.GetString(memoryStream.ToArray());
                }
            }
        }

        /// <summary>
        /// Hashes from the stream's current position to its end and leaves the position there.
        /// </summary>
        public static byte[] ComputeSHA256Hash(FileStream fileStream)
        {
            using (var sha256 = SHA256.Create())
                return sha256.ComputeHash(fileStream);
        }

        /// <summary>
        /// Returns null instead of throwing on any failure, since every exception is caught and
        /// logged. Encrypt(key, false) uses PKCS#1 v1.5 padding, and a public key that is not an
        /// RSACryptoServiceProvider ends in an InvalidCastException, which is then logged.
        /// </summary>
        public static byte[] EncryptPublic(byte[] key, X509Certificate2 encryptionCertificate)
        {
            byte[] encryptedKey = null;

            try
            {
                if (encryptionCertificate == null) throw new ArgumentNullException(nameof(encryptionCertificate));

                if (encryptionCertificate.PublicKey?.Key == null)
                    throw new Exception("Certificate \"" + encryptionCertificate.FriendlyName + "\" (subject \"" +
                                        encryptionCertificate.Subject + "\") contains no public key!");

                // Encrypt key
                encryptedKey = ((RSACryptoServiceProvider)encryptionCertificate.PublicKey.Key).Encrypt(key, false);

                LOGGER.Info("Session key successfully encrypted using certificate \"" +
                            encryptionCertificate.FriendlyName + "\" (subject \"" +
                            encryptionCertificate.Subject + "\").");
            }
            catch (Exception e)
            {
                LOGGER.Error("Exception when encrypting key using certificate \"" +
                             encryptionCertificate?.FriendlyName + "\" (subject \"" +
                             encryptionCertificate?.Subject + "\"):", e);
            }

            return encryptedKey;
        }

        /// <summary>
        /// Opens the PKCS#12 data with the password and describes every certificate-only entry. If
        /// there are none, it describes the certificate of the first alias, such as a key entry. A
        /// wrong password or bad data is logged and yields null.
        /// </summary>
        public static string InspectSigningCertificate(byte[] certificate, string password)
        {
            var description = new StringBuilder();

            description.Clear();
            try
            {
                using (var memoryStream = new MemoryStream(certificate))
                {
                    var store = new Pkcs12Store(memoryStream, password.ToCharArray());
                    foreach (string alias in store.Aliases)
                        if (store.IsCertificateEntry(alias))
                        {
                            X509Certificate cert = store.GetCertificate(alias).Certificate;
                            AppendCertificateDescription(description, cert);
                        }

                    if (description.Length == 0)
                        foreach (string alias in store.Aliases)
                        {
                            X509Certificate cert = store.GetCertificate(alias).Certificate;
                            AppendCertificateDescription(description, cert);
                            break;
                        }
                }
            }
            catch (Exception e)
            {
                LOGGER.Error("Exception when inspecting signing certificate!", e);
            }

            return description.Length > 0 ? description.ToString() : null;
        }

        /// <summary>
        /// Parses a single X.509 certificate; a parse failure is logged and yields null.
        /// </summary>
        public static string InspectEncryptionCertificate(byte[] certificate)
        {
            var description = new StringBuilder();

            description.Clear();
            try
            {
                var x509CertificateParser = new X509CertificateParser();
                X509Certificate cert = x509CertificateParser.ReadCertificate(certificate);
                AppendCertificateDescription(description, cert);
            }
            catch (Exception e)
            {
                LOGGER.Error("Exception when inspecting encryption certificate!", e);
            }

            return description.Length > 0 ? description.ToString() : null;
        }

        /// <summary>
        /// Writes five labelled lines followed by a blank line, which separates the blocks when
        /// several certificates are described.
        /// </summary>
        private static void AppendCertificateDescription(StringBuilder description, X509Certificate cert)
        {
            description.Append("Subject DN: ").Append(cert.SubjectDN).Append(Environment.NewLine);
            description.Append("Issuer DN: ").Append(cert.IssuerDN).Append(Environment.NewLine);
            description.Append("Is Valid Now: ").Append(cert.IsValidNow).Append(Environment.NewLine);
            description.Append("Not Before: ").Append(cert.NotBefore).Append(Environment.NewLine);
            description.Append("Not After: ").Append(cert.NotAfter).Append(Environment.NewLine);
            description.Append(Environment.NewLine);
        }
    }
}
