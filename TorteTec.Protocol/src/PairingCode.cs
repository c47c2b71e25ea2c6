/*
 * Holds a 128-bit pairing secret and presents it both as grouped Base32 text and as a SHA-256
 * identifier. An instance comes from random generation, from a copied secret or from parsing text.
 * Dispose zeroes the secret, and every accessor throws after that.
 */
using System.Security.Cryptography;
using System.Text;

namespace TorteTec.Protocol;

public sealed class PairingCode : IDisposable
{
    private readonly byte[] _secret;
    private bool _disposed;

    /// <summary>
    /// Takes ownership of the array without copying; every caller here passes a fresh buffer that
    /// nothing else keeps.
    /// </summary>
    private PairingCode(byte[] secret)
    {
        if (secret.Length != 16)
        {
            throw new ArgumentException("Pairing secret must be exactly 128 bits.", nameof(secret));
        }

        _secret = secret;
    }

    public string DisplayValue
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var encoded = Base32.Encode(_secret);
            // The 26 encoded characters are split into groups of five, giving a shape like
            // XXXXX-XXXXX-XXXXX-XXXXX-XXXXX-X.
            return string.Join('-', encoded.Chunk(5).Select(chunk => new string(chunk)));
        }
    }

    public string PairingId
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // The fixed label ahead of the secret keeps this hash distinct from a SHA-256 of the
            // same secret under any other label; the result is 64 lowercase hex characters.
            var prefix = Encoding.UTF8.GetBytes("tortetec/1/pairing-id");
            var payload = new byte[prefix.Length + _secret.Length];
            prefix.CopyTo(payload, 0);
            _secret.CopyTo(payload, prefix.Length);
            var hash = SHA256.HashData(payload);
            CryptographicOperations.ZeroMemory(payload);
            return Convert.ToHexString(hash).ToLowerInvariant();
        }
    }

    internal ReadOnlySpan<byte> Secret
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return _secret;
        }
    }

    public static PairingCode Generate() =>
        new(RandomNumberGenerator.GetBytes(16));

    public static PairingCode FromSecret(ReadOnlySpan<byte> secret) =>
        secret.Length == 16
            ? new(secret.ToArray())
            : throw new ArgumentException("Pairing secret must be exactly 128 bits.", nameof(secret));

    public static PairingCode Parse(string value)
    {
        var normalized = Base32.Normalize(value);
        var secret = Base32.Decode(value);
        // Re-encoding must reproduce the normalized input exactly. This rejects 26-character text
        // whose spare trailing bits are non-zero, because Decode would silently drop those bits.
        if (secret.Length != 16 ||
            !string.Equals(Base32.Encode(secret), normalized, StringComparison.Ordinal))
        {
            CryptographicOperations.ZeroMemory(secret);
            throw new FormatException("Pairing code has an invalid format or length.");
        }

        return new(secret);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        CryptographicOperations.ZeroMemory(_secret);
        _disposed = true;
    }
}
