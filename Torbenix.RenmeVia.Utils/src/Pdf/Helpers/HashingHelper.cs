using System.Security.Cryptography;
using System.Text;

namespace Torbenix.RenmeVia.Utils.Pdf.Helpers
{
    /// <summary>
    /// Hash values written into request models.
    /// </summary>
    public static class HashingHelper
    {
        /// <summary>
        /// Computes the SHA-256 hash of the data, written as lower-case hexadecimal text (64 characters).
        /// </summary>
        public static string ComputeSha256Hash(byte[] data)
        {
            using (var sha256 = SHA256.Create())
            {
                var builder = new StringBuilder();
                foreach (var b in sha256.ComputeHash(data))
                    builder.Append(b.ToString("x2"));
                return builder.ToString();
            }
        }
    }
}
