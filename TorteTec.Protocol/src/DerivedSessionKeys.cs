/*
 * Derives and holds the per-direction AES keys and nonce prefixes for one session, built from the
 * pairing secret, a Diffie-Hellman shared secret and the handshake transcript hash. Create turns
 * the pairing secret into an HMAC over the transcript, uses that as the HKDF salt, and then
 * expands four labelled values. It assigns them by role, so each peer's send values equal the
 * other peer's receive values. CreateChannel hands copies to exactly one SecureChannel, and
 * Dispose zeroes everything held here.
 */
using System.Security.Cryptography;
using System.Text;

namespace TorteTec.Protocol;

public sealed class DerivedSessionKeys : IDisposable
{
    private readonly byte[] _sendKey;
    private readonly byte[] _receiveKey;
    private readonly byte[] _sendNoncePrefix;
    private readonly byte[] _receiveNoncePrefix;
    private readonly byte[] _transcriptHash;
    /// <summary>
    /// The first CreateChannel sets this to 1 atomically; it is an int so Interlocked.Exchange can
    /// be used on it.
    /// </summary>
    private int _channelCreated;
    private bool _disposed;

    private DerivedSessionKeys(
        byte[] sendKey,
        byte[] receiveKey,
        byte[] sendNoncePrefix,
        byte[] receiveNoncePrefix,
        byte[] transcriptHash)
    {
        _sendKey = sendKey;
        _receiveKey = receiveKey;
        _sendNoncePrefix = sendNoncePrefix;
        _receiveNoncePrefix = receiveNoncePrefix;
        _transcriptHash = transcriptHash;
    }

    public ReadOnlySpan<byte> TranscriptHash
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return _transcriptHash;
        }
    }

    internal ReadOnlySpan<byte> SendKey => _sendKey;

    internal ReadOnlySpan<byte> ReceiveKey => _receiveKey;

    internal ReadOnlySpan<byte> SendNoncePrefix => _sendNoncePrefix;

    internal ReadOnlySpan<byte> ReceiveNoncePrefix => _receiveNoncePrefix;

    public SecureChannel CreateChannel()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A second channel would restart its sequence at zero with the same key and prefix, which
        // repeats AES-GCM nonces. Exchange makes this check race-free across threads.
        if (Interlocked.Exchange(ref _channelCreated, 1) != 0)
        {
            throw new InvalidOperationException("Session keys can create only one channel to prevent nonce reuse.");
        }

        return new(this);
    }

    internal static DerivedSessionKeys Create(
        PeerRole localRole,
        ReadOnlySpan<byte> pairingSecret,
        ReadOnlySpan<byte> sharedSecret,
        ReadOnlySpan<byte> transcriptHash)
    {
        // The pairing secret is first hashed with a label into a fixed 32 bytes, whatever its
        // length.
        var saltPrefix = Encoding.UTF8.GetBytes("tortetec/1/psk");
        var saltInput = new byte[saltPrefix.Length + pairingSecret.Length];
        saltPrefix.CopyTo(saltInput, 0);
        pairingSecret.CopyTo(saltInput.AsSpan(saltPrefix.Length));
        var normalizedSecret = SHA256.HashData(saltInput);
        CryptographicOperations.ZeroMemory(saltInput);

        // Keying the HMAC with the pairing-derived value over the transcript ties both into the
        // salt. Peers whose pairing codes or transcripts differ therefore get unrelated keys from
        // the same shared secret.
        var authenticationKey = HMACSHA256.HashData(normalizedSecret, transcriptHash);
        var pseudoRandomKey = Hkdf.Extract(authenticationKey, sharedSecret);
        try
        {
            var hostToViewerKey = Hkdf.Expand(
                pseudoRandomKey,
                BuildInfo("host-to-viewer/key", transcriptHash),
                32);
            var viewerToHostKey = Hkdf.Expand(
                pseudoRandomKey,
                BuildInfo("viewer-to-host/key", transcriptHash),
                32);
            // A four-byte prefix plus the 8-byte sequence makes the 12-byte GCM nonce, and
            // separate prefixes keep the two directions' nonces apart.
            var hostToViewerNoncePrefix = Hkdf.Expand(
                pseudoRandomKey,
                BuildInfo("host-to-viewer/nonce", transcriptHash),
                4);
            var viewerToHostNoncePrefix = Hkdf.Expand(
                pseudoRandomKey,
                BuildInfo("viewer-to-host/nonce", transcriptHash),
                4);
            var copiedTranscript = transcriptHash.ToArray();

            // The host sends with the host-to-viewer values and receives with the viewer-to-host
            // ones; the viewer gets the mirror image.
            return localRole == PeerRole.Host
                ? new(hostToViewerKey, viewerToHostKey, hostToViewerNoncePrefix, viewerToHostNoncePrefix, copiedTranscript)
                : new(viewerToHostKey, hostToViewerKey, viewerToHostNoncePrefix, hostToViewerNoncePrefix, copiedTranscript);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(normalizedSecret);
            CryptographicOperations.ZeroMemory(authenticationKey);
            CryptographicOperations.ZeroMemory(pseudoRandomKey);
        }
    }

    private static byte[] BuildInfo(string label, ReadOnlySpan<byte> transcriptHash)
    {
        var labelBytes = Encoding.UTF8.GetBytes("tortetec/1/" + label + "/");
        var output = new byte[labelBytes.Length + transcriptHash.Length];
        labelBytes.CopyTo(output, 0);
        transcriptHash.CopyTo(output.AsSpan(labelBytes.Length));
        return output;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        CryptographicOperations.ZeroMemory(_sendKey);
        CryptographicOperations.ZeroMemory(_receiveKey);
        CryptographicOperations.ZeroMemory(_sendNoncePrefix);
        CryptographicOperations.ZeroMemory(_receiveNoncePrefix);
        CryptographicOperations.ZeroMemory(_transcriptHash);
        _disposed = true;
    }
}
