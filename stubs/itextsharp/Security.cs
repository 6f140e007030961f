// Stand-in for iText 5's iTextSharp.text.pdf.security, as far as General.cs calls it (DigestAlgorithms.Digest);
// the signing members come with the signing part. The digest is .NET's own.
using System.IO;
using System.Security.Cryptography;

namespace iTextSharp.text.pdf.security
{
    public static class DigestAlgorithms
    {
        public static byte[] Digest(Stream data, string hashAlgorithm)
        {
            using (HashAlgorithm digest = HashAlgorithm.Create(hashAlgorithm))
            {
                return digest.ComputeHash(data);
            }
        }
    }
}
