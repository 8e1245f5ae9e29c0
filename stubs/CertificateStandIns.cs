// Stand-ins for CertificateRequest and SubjectAlternativeNameBuilder, which Mono lacks
// (TypeLoadException), and for the Windows user certificate store that the desktop shares with
// the LAN server: Mono's X509Store and .NET's keep CurrentUser/My in different places and
// formats, so this X509Store keeps certificates where and how the server's .NET runtime reads
// its CurrentUser store on Linux (~/.dotnet/corefx/cryptography/x509stores/<name>/<THUMBPRINT>.pfx,
// a PKCS#12 file without password). The certificates are made with BouncyCastle.
using System.Collections.ObjectModel;
using System.Net;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace System.Security.Cryptography.X509Certificates;

public sealed class CertificateRequest(string subjectName, RSA key, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
{
    public Collection<X509Extension> CertificateExtensions { get; } = [];

    public X509Certificate2 CreateSelfSigned(DateTimeOffset notBefore, DateTimeOffset notAfter)
    {
        if (padding != RSASignaturePadding.Pkcs1) throw new CryptographicException("Only PKCS#1 signatures are made here.");
        for (var attempt = 1; ; attempt++)
        {
            // Mono's RSA.Create(int) ignores the size and gives a 1024-bit key, which TLS refuses:
            // such a key is replaced by one of the 3072 bits NetworkSetup asks for.
            var keys = key.KeySize >= 2048 ? DotNetUtilities.GetRsaKeyPair(key) : NewKeys(3072);
            var name = new X509Name(subjectName);
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(new BigInteger(1, RandomNumberGenerator.GetBytes(16)));
            generator.SetIssuerDN(name);
            generator.SetSubjectDN(name);
            generator.SetNotBefore(notBefore.UtcDateTime);
            generator.SetNotAfter(notAfter.UtcDateTime);
            generator.SetPublicKey(keys.Public);
            foreach (var extension in CertificateExtensions)
            {
                // Mono encodes the extensions it builds with their value still wrapped in an OCTET STRING.
                var value = Asn1Object.FromByteArray(extension.RawData);
                if (value is Asn1OctetString wrapped) value = Asn1Object.FromByteArray(wrapped.GetOctets());
                generator.AddExtension(extension.Oid.Value, extension.Critical, value);
            }
            var certificate = generator.Generate(new Asn1SignatureFactory(hashAlgorithm.Name + "WITHRSA", keys.Private));
            var made = new X509Certificate2(X509Store.Pkcs12(certificate, keys.Private), "", X509KeyStorageFlags.Exportable);
            // Mono's own PFX export drops some private keys (seen, always the same keys), and
            // NetworkSetup stores the certificate through that export: such a key is made again.
            if (key.KeySize >= 2048 || attempt == 10 || KeepsKey(made)) return made;
        }
    }

    static bool KeepsKey(X509Certificate2 certificate)
    {
        try { return new X509Certificate2(certificate.Export(X509ContentType.Pfx, "check"), "check", X509KeyStorageFlags.Exportable).HasPrivateKey; }
        catch (CryptographicException) { return false; }
    }

    static Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair NewKeys(int bits)
    {
        var generator = new Org.BouncyCastle.Crypto.Generators.RsaKeyPairGenerator();
        generator.Init(new Org.BouncyCastle.Crypto.KeyGenerationParameters(new SecureRandom(), bits));
        return generator.GenerateKeyPair();
    }
}

public sealed class SubjectAlternativeNameBuilder
{
    readonly List<GeneralName> names = [];

    public void AddIpAddress(IPAddress ipAddress) => names.Add(new GeneralName(GeneralName.IPAddress, ipAddress.ToString()));

    public X509Extension Build(bool critical = false) => new("2.5.29.17", new GeneralNames(names.ToArray()).GetDerEncoded(), critical);
}

public sealed class X509Store(StoreName storeName, StoreLocation _) : IDisposable
{
    readonly string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dotnet", "corefx", "cryptography", "x509stores", storeName.ToString().ToLowerInvariant());

    public void Open(OpenFlags flags)
    {
        if ((flags & (OpenFlags.ReadWrite | OpenFlags.MaxAllowed)) != 0) Directory.CreateDirectory(folder);
    }

    public X509Certificate2Collection Certificates
    {
        get
        {
            var certificates = new X509Certificate2Collection();
            if (Directory.Exists(folder))
                foreach (var file in Directory.GetFiles(folder, "*.pfx"))
                {
                    // Files this runtime cannot read (newer PKCS#12 encodings) are left out.
                    try { certificates.Add(new X509Certificate2(File.ReadAllBytes(file), "", X509KeyStorageFlags.Exportable)); }
                    catch (CryptographicException) { }
                }
            return certificates;
        }
    }

    public void Add(X509Certificate2 certificate)
    {
        var parsed = DotNetUtilities.FromX509Certificate(certificate);
        var bytes = certificate.HasPrivateKey ? Pkcs12(parsed, DotNetUtilities.GetRsaKeyPair((RSA)certificate.PrivateKey).Private) : certificate.Export(X509ContentType.Cert);
        var file = Path.Combine(folder, certificate.Thumbprint + ".pfx");
        File.WriteAllBytes(file, bytes);
        // Private keys stay readable by this user only, as .NET keeps its store files.
        chmod(file, 0x180);
    }

    internal static byte[] Pkcs12(Org.BouncyCastle.X509.X509Certificate certificate, Org.BouncyCastle.Crypto.AsymmetricKeyParameter privateKey)
    {
        var store = new Pkcs12StoreBuilder().Build();
        store.SetKeyEntry("key", new AsymmetricKeyEntry(privateKey), [new X509CertificateEntry(certificate)]);
        using var output = new MemoryStream();
        store.Save(output, [], new SecureRandom());
        return output.ToArray();
    }

    [System.Runtime.InteropServices.DllImport("libc")]
    static extern int chmod(string path, int mode);

    public void Dispose() { }
}
