/*
 * The sending half of SecureChannel: the mirror of DecryptCore. It writes the 20-byte header for
 * the current send sequence, seals the payload with AES-GCM under the send key and a nonce built
 * from the send prefix, authenticates the header as associated data, and returns header,
 * ciphertext and tag as one frame.
 */
using System.Security.Cryptography;

namespace TorteTec.Protocol;

public sealed partial class SecureChannel
{
    private byte[] EncryptCore(SecureMessageType messageType, ReadOnlySpan<byte> plaintext)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The same 8 MiB cap DecryptCore enforces, so the peer never receives a frame it refuses.
        if (plaintext.Length > 8388608)
        {
            throw new ProtocolException("Secure frame payload is too large.");
        }

        var frame = new byte[20 + plaintext.Length + 16];
        var header = frame.AsSpan(0, 20);
        WriteHeader(header, messageType, _sendSequence, plaintext.Length);
        Span<byte> nonceBytes = stackalloc byte[12];
        BuildNonce(_sendNoncePrefix, _sendSequence, nonceBytes);
        try
        {
            using var aesGcm = new AesGcm(_sendKey, 16);
            aesGcm.Encrypt(
                nonceBytes,
                plaintext,
                frame.AsSpan(20, plaintext.Length),
                frame.AsSpan(20 + plaintext.Length, 16),
                header);
            // The counter advances only once the frame exists, so a failed encryption never skips
            // a sequence number the receiver is waiting for.
            _sendSequence++;
            return frame;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(nonceBytes);
        }
    }
}
