using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace MotoTaller.LanApi.Tests;

/// <summary>LAN mode on a private address of a network namespace made here (needs root, as CI has).</summary>
public sealed class LanModeTests
{
    /// <summary>
    /// Throws with the ip tool's stderr on a nonzero exit, so callers can ignore an expected
    /// failure by catching InvalidOperationException.
    /// </summary>
    static void Ip(string args)
    {
        using var p = Process.Start(new ProcessStartInfo("ip", args) { RedirectStandardError = true })!;
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException("ip " + args + ": " + p.StandardError.ReadToEnd());
    }

    [Fact]
    public async Task LanModeServesHttpsOnThePrivateAddressWithTheStoredCertificate()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=MotoTaller LAN", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder(); san.AddIpAddress(IPAddress.Parse("10.88.0.2")); request.CertificateExtensions.Add(san.Build());
        using var made = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
        // Re-importing the PFX export with PersistKeySet and Exportable yields a certificate whose
        // private key goes into the store with it.
        using var cert = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite); store.Add(cert);
        // Removes a namespace of the same name if one is present, ignoring the error when there is
        // none.
        try { Ip("netns del mtlantest"); } catch (InvalidOperationException) { }
        Ip("netns add mtlantest");
        try
        {
            Ip("link add mtt0 type veth peer name mtt1"); Ip("link set mtt1 netns mtlantest");
            Ip("addr add 10.88.0.1/24 dev mtt0"); Ip("link set mtt0 up");
            Ip("-n mtlantest addr add 10.88.0.2/24 dev mtt1"); Ip("-n mtlantest link set mtt1 up"); Ip("-n mtlantest link set lo up");
            (string, string)[] lan = [("MOTOTALLER_LAN_ENABLE", "1"), ("MOTOTALLER_LAN_ADDRESS", "10.88.0.2"), ("MOTOTALLER_TLS_THUMBPRINT", cert.Thumbprint)];
            using (var server = new LanServer("https://10.88.0.2:5188", "mtlantest", lan))
            {
                // The phone client trusts only a certificate whose thumbprint matches the stored
                // one, so a successful health check proves the server presented it.
                using var phone = LanServer.Client("https://10.88.0.2:5188", c => c?.Thumbprint == cert.Thumbprint);
                Assert.Contains("lan-enabled", await phone.GetStringAsync("/api/health"));
            }
            var root = Directory.CreateTempSubdirectory("mt-lan-").FullName;
            using var loopback = LanServer.Start(root, null, ("MOTOTALLER_LAN_ENABLE", "1"), ("MOTOTALLER_LAN_ADDRESS", "127.0.0.1"), ("MOTOTALLER_TLS_THUMBPRINT", cert.Thumbprint));
            Assert.True(loopback.WaitForExit(30000));
            Assert.NotEqual(0, loopback.ExitCode);
            Assert.Contains("IP privada", loopback.StandardError.ReadToEnd());
        }
        finally
        {
            Ip("netns del mtlantest");
            // Deleting the namespace normally removes the veth pair too, so a failing link delete
            // is ignored.
            try { Ip("link del mtt0"); } catch (InvalidOperationException) { }
            store.Remove(cert);
        }
    }
}
