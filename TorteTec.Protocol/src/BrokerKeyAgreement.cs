/*
 * Derives a pairing code from an ephemeral P-256 Diffie-Hellman exchange whose public keys a
 * broker relays. Each peer builds an instance for its role and sends PublicKey. It then calls
 * DerivePairingCode with the other side's key, the broker's request id and the nine-digit device
 * code. Both sides reach the same 128-bit secret because they build the salt and info from
 * identical inputs in a role-fixed order. All intermediate secrets are zeroed afterwards.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TorteTec.Protocol;

public sealed class BrokerKeyAgreement : IDisposable
{
    private const string ContextLabel = "tortetec/2/broker";
    private readonly PeerRole _role;
    private readonly ECDiffieHellman _keyAgreement;
    private bool _disposed;

    public BrokerKeyAgreement(PeerRole role)
    {
        _role = role;
        _keyAgreement = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        PublicKey = Convert.ToBase64String(_keyAgreement.ExportSubjectPublicKeyInfo());
    }

    /// <summary>
    /// Base64 of the DER SubjectPublicKeyInfo, the same form NormalizePublicKey produces for the
    /// remote key, so both peers put matching strings into the info.
    /// </summary>
    public string PublicKey { get; }

    public PairingCode DerivePairingCode(string remotePublicKey, string requestId, string deviceCode)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // The request id must be exactly 22 characters from the Base64url alphabet, with no
        // padding.
        if (!IsBase64Url(requestId, 22))
        {
            throw new FormatException("Broker request id is invalid.");
        }

        // Only ASCII digits are kept, so "123-456 789" becomes 123456789; any count other than
        // nine after that is rejected.
        var normalizedDeviceCode = new string(deviceCode.Where(char.IsAsciiDigit).ToArray());
        if (normalizedDeviceCode.Length != 9)
        {
            throw new FormatException("Broker device code must contain exactly nine digits.");
        }

        var normalizedRemoteKey = NormalizePublicKey(remotePublicKey, out var remoteAgreement);
        using (remoteAgreement)
        {
            var sharedSecret = _keyAgreement.DeriveKeyMaterial(remoteAgreement.PublicKey);
            try
            {
                // Keys are ordered by role rather than by local or remote, so host and viewer
                // build byte-identical info.
                var hostPublicKey = _role == PeerRole.Host ? PublicKey : normalizedRemoteKey;
                var viewerPublicKey = _role == PeerRole.Viewer ? PublicKey : normalizedRemoteKey;
                var saltInput = Encoding.UTF8.GetBytes(string.Join('\n', ContextLabel, requestId, normalizedDeviceCode));
                var salt = SHA256.HashData(saltInput);
                var info = Encoding.UTF8.GetBytes(string.Join(
                    '\n',
                    "tortetec/2/broker/pairing-secret",
                    hostPublicKey,
                    viewerPublicKey));
                // HKDF, salted with the hash of the label, request id and device code, yields the
                // 16 bytes FromSecret requires. FromSecret copies them, so zeroing pairingSecret
                // afterwards does not affect the returned code.
                var pairingSecret = HKDF.DeriveKey(
                    HashAlgorithmName.SHA256,
                    sharedSecret,
                    16,
                    salt,
                    info);
                try
                {
                    return PairingCode.FromSecret(pairingSecret);
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(pairingSecret);
                    CryptographicOperations.ZeroMemory(salt);
                    CryptographicOperations.ZeroMemory(info);
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(sharedSecret);
            }
        }
    }

    internal static string NormalizePublicKey(string value, out ECDiffieHellman key)
    {
        key = ECDiffieHellman.Create();
        byte[] spki;
        try
        {
            spki = Convert.FromBase64String(value);
        }
        catch (FormatException)
        {
            key.Dispose();
            throw;
        }

        try
        {
            // Limits the decoded input to 64–256 bytes before any parsing is attempted.
            if (spki.Length is < 64 or > 256)
            {
                throw new FormatException("Broker public key is outside safe bounds.");
            }

            key.ImportSubjectPublicKeyInfo(spki, out var bytesRead);
            if (bytesRead != spki.Length)
            {
                throw new FormatException("Broker public key contains trailing data.");
            }

            var parameters = key.ExportParameters(false);
            // Import alone does not fix the curve, so the OID and the 32-byte coordinates are
            // checked to refuse keys on any other curve.
            if (parameters.Curve.Oid.Value != ECCurve.NamedCurves.nistP256.Oid.Value ||
                parameters.Q.X?.Length != 32 || parameters.Q.Y?.Length != 32)
            {
                throw new FormatException("Broker public key must use NIST P-256.");
            }

            return Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        }
        catch (CryptographicException exception)
        {
            // Parser errors are turned into FormatException like every other rejection here. Each
            // failure path disposes key, so the caller receives it only on a successful return.
            key.Dispose();
            throw new FormatException("Broker public key is invalid.", exception);
        }
        catch
        {
            key.Dispose();
            throw;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(spki);
        }
    }

    private static bool IsBase64Url(string value, int length) =>
        value.Length == length && value.All(character =>
            char.IsAsciiLetterOrDigit(character) || character is '-' or '_');

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _keyAgreement.Dispose();
        _disposed = true;
    }
}
