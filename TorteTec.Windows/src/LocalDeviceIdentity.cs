/*
 * This device's P-256 signing key, kept as PKCS#8 in a file beside the locale file and made on
 * first use, and the proof every device call to the broker carries: DeviceRequestProof.Sign signs
 * the method, path, Unix-seconds timestamp, a fresh nonce and the payload's SHA-256, newline-joined,
 * so a captured request can't be replayed with another body or at another time.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;

namespace TorteTec.Windows;

internal sealed class LocalDeviceIdentity : IDisposable
{
    private readonly ECDsa _signingKey;

    private LocalDeviceIdentity(ECDsa signingKey)
    {
        _signingKey = signingKey;
    }

    internal static string KeyPath => Path.Combine(Path.GetDirectoryName(I18n.SettingsPath)!, "device-key.p8");

    public static LocalDeviceIdentity LoadOrCreate()
    {
        var signingKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        byte[] pkcs8;
        if (File.Exists(KeyPath))
        {
            pkcs8 = File.ReadAllBytes(KeyPath);
            signingKey.ImportPkcs8PrivateKey(pkcs8, out _);
        }
        else
        {
            pkcs8 = signingKey.ExportPkcs8PrivateKey();
            Directory.CreateDirectory(Path.GetDirectoryName(KeyPath)!);
            File.WriteAllBytes(KeyPath, pkcs8);
        }

        CryptographicOperations.ZeroMemory(pkcs8);
        return new(signingKey);
    }

    internal byte[] Sign(byte[] data) => _signingKey.SignData(data, HashAlgorithmName.SHA256);

    public void Dispose() => _signingKey.Dispose();
}

internal static class DeviceRequestProof
{
    public static (string Timestamp, string Nonce, string Signature) Sign(
        LocalDeviceIdentity identity,
        HttpMethod method,
        string path,
        ReadOnlySpan<byte> payload)
    {
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture);
        var nonce = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(16));
        var signed = Encoding.UTF8.GetBytes(string.Join(
            '\n',
            method.Method,
            path,
            timestamp,
            nonce,
            Convert.ToHexStringLower(SHA256.HashData(payload))));
        return (timestamp, nonce, Convert.ToBase64String(identity.Sign(signed)));
    }
}
