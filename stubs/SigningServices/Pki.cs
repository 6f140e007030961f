// Stand-in for the certificate authority behind the remote signing services: made at start, it issues every
// key and certificate the stand-ins use, and builds the CMS signatures (RFC 5652) they hand out.
using System.Net;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using PkcsObjectIdentifiers = Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers;
using X509CertificateStructure = Org.BouncyCastle.Asn1.X509.X509CertificateStructure;
using AlgorithmIdentifier = Org.BouncyCastle.Asn1.X509.AlgorithmIdentifier;
using Attribute = Org.BouncyCastle.Asn1.Cms.Attribute;

namespace SigningServices;

public class Pki
{
    public const string ServerAuth = "1.3.6.1.5.5.7.3.1", ClientAuth = "1.3.6.1.5.5.7.3.2";
    public const X509KeyUsageFlags Signing = X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation;
    readonly string _dir;
    public readonly X509Certificate2 Ca;

    public Pki(string dir)
    {
        _dir = dir;
        var request = new CertificateRequest("CN=Local Signing Services CA", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        // The root key and certificate are made fresh on every start and kept only in memory,
        // unlike a real CA's lasting root, so certificates and PFX files saved by an earlier run
        // no longer chain to it.
        Ca = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
    }

    public X509Certificate2 Issue(string dn, AsymmetricAlgorithm key, X509KeyUsageFlags usage = Signing, string eku = null, params X509Extension[] extensions) => Issue(new X500DistinguishedName(dn), key, usage, eku, extensions);

    public X509Certificate2 Issue(X500DistinguishedName dn, AsymmetricAlgorithm key, X509KeyUsageFlags usage = Signing, string eku = null, params X509Extension[] extensions)
    {
        var request = new CertificateRequest(dn, new PublicKey(key), HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509KeyUsageExtension(usage, true));
        foreach (var extension in extensions) request.CertificateExtensions.Add(extension);
        if (eku != null) request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid(eku) }, false));
        if (eku == ServerAuth)
        {
            var names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(IPAddress.Loopback);
            names.AddDnsName("localhost");
            request.CertificateExtensions.Add(names.Build());
        }
        var serial = RandomNumberGenerator.GetBytes(10);
        serial[0] = (byte)(serial[0] & 0x7F | 1);
        var cert = request.Create(Ca.SubjectName, X509SignatureGenerator.CreateForRSA(Ca.GetRSAPrivateKey(), RSASignaturePadding.Pkcs1), DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(2), serial);
        return key is RSA rsa ? cert.CopyWithPrivateKey(rsa) : cert.CopyWithPrivateKey((ECDsa)key);
    }

    public bool Issued(X509Certificate2 cert)
    {
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(Ca);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        return chain.Build(cert);
    }

    public string Save(string name, byte[] data)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, data);
        return path;
    }

    /// <summary>Writes the certificate with its key as PFX (3DES/SHA-1, which Mono and old BouncyCastle read).</summary>
    public JsonObject SavePfx(string name, X509Certificate2 cert)
    {
        var password = Secret();
        return new JsonObject { ["pfx"] = Save(name, cert.ExportPkcs12(Pkcs12ExportPbeParameters.Pkcs12TripleDesSha1, password)), ["password"] = password };
    }

    public static string Secret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(12));

    public static string Serial(X509Certificate2 cert) => new BigInteger(cert.SerialNumberBytes.Span, true, true).ToString();

    /// <summary>Maps "SHA256", "SHA-256", an OID or an XML digest URI (…#sha256) to the hash; null if unknown.</summary>
    public static HashAlgorithmName? Hash(string name)
    {
        if (name != null && HashAlgorithmName.TryFromOid(name, out var byOid)) return byOid;
        var h = new HashAlgorithmName(name?[(name.LastIndexOf('#') + 1)..].Replace("-", "").ToUpperInvariant());
        return h.Name is "SHA256" or "SHA384" or "SHA512" ? h : null;
    }

    /// <summary>The signed attributes of a detached CMS signature over content with this digest.</summary>
    public static Asn1Set SignedAttributes(byte[] digest) => new DerSet(
        new Attribute(CmsAttributes.ContentType, new DerSet(CmsObjectIdentifiers.Data)),
        new Attribute(CmsAttributes.SigningTime, new DerSet(new Time(DateTime.UtcNow))),
        new Attribute(CmsAttributes.MessageDigest, new DerSet(new DerOctetString(digest))));

    /// <summary>A detached CMS SignedData with one RSA signer; chain[0] is the signer's certificate.</summary>
    public static byte[] SignedData(Asn1Set attributes, byte[] signature, HashAlgorithmName hash, params X509Certificate2[] chain)
    {
        var certs = chain.Select(c => X509CertificateStructure.GetInstance(c.RawData)).ToArray();
        var digest = new AlgorithmIdentifier(new DerObjectIdentifier(CryptoConfig.MapNameToOID(hash.Name)), DerNull.Instance);
        var signer = new SignerInfo(new SignerIdentifier(new IssuerAndSerialNumber(certs[0].Issuer, certs[0].SerialNumber)), digest,
            attributes, new AlgorithmIdentifier(PkcsObjectIdentifiers.RsaEncryption, DerNull.Instance), new DerOctetString(signature), null);
        var data = new SignedData(new DerSet(digest), new ContentInfo(CmsObjectIdentifiers.Data, null), new DerSet(certs), null, new DerSet(signer));
        return new ContentInfo(CmsObjectIdentifiers.SignedData, data).GetDerEncoded();
    }

    /// <summary>Signs the given digest in a CMS signature with the certificate's RSA key.</summary>
    public static byte[] Sign(byte[] digest, HashAlgorithmName hash, X509Certificate2 cert, X509Certificate2 ca)
    {
        var attributes = SignedAttributes(digest);
        var signature = cert.GetRSAPrivateKey().SignData(attributes.GetEncoded(Asn1Encodable.Der), hash, RSASignaturePadding.Pkcs1);
        return SignedData(attributes, signature, hash, cert, ca);
    }
}
