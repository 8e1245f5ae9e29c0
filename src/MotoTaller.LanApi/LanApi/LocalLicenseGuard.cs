/*
 * Decides whether the LAN API may change data by reading a license state JSON file from local
 * application data. A signed state is checked with an RSA public key beside the app, and an
 * unsigned one by its plain expiry.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MotoTaller.LanApi;

public static class LocalLicenseGuard
{
    private static readonly string StateFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SistemaTallerCliente", "galsalix-license-state.json");

    public static bool AllowMutations()
    {
        if (!File.Exists(StateFile)) return true;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(StateFile));
            var root = document.RootElement;
            var expires = root.GetProperty("expiresUtc").GetDateTime().ToUniversalTime();
            var signature = root.TryGetProperty("signature", out var signatureElement) ? signatureElement.GetString() ?? "" : "";
            if (signature.Length > 0)
            {
                var device = root.GetProperty("device").GetString()!;
                var status = root.GetProperty("statusSigned").GetString()!;
                var signedExpiry = root.GetProperty("expiresSigned").GetString()!;
                var server = root.GetProperty("serverSigned").GetString()!;
                using var rsa = RSA.Create();
                rsa.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "license-public.pem")));
                // The four fields are joined with newlines in this fixed order, so changing the
                // order or separator makes every existing signature fail.
                var message = $"{device}\n{status}\n{signedExpiry}\n{server}";
                if (!rsa.VerifyData(Encoding.UTF8.GetBytes(message), Convert.FromBase64String(signature),
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    return false;
                var signedUtc = DateTime.Parse(signedExpiry, null, System.Globalization.DateTimeStyles.AdjustToUniversal);
                // A permanent status ignores expiry, a trial passes only before its signed expiry,
                // and any other status is refused.
                return status == "permanent" || (status == "trial" && DateTime.UtcNow < signedUtc);
            }
            return DateTime.UtcNow < expires;
        }
        catch { return false; }
    }
}
