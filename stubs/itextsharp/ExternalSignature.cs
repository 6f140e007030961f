// Stand-in for iText 5's iTextSharp.text.pdf.security.IExternalSignature: the signer that the library and
// Net.Pkcs11Interop.PDF implement and MakeSignature calls.
namespace iTextSharp.text.pdf.security
{
    public interface IExternalSignature
    {
        byte[] Sign(byte[] message);

        string GetHashAlgorithm();

        string GetEncryptionAlgorithm();
    }
}
