/*
 * Encrypts and authenticates numbered frames with AES-GCM, using one key and one nonce prefix per
 * direction. A frame is a 20-byte header, then the ciphertext, then a 16-byte tag. The header
 * holds magic, version 1, message type, two zero flag bytes, a big-endian 64-bit sequence and a
 * big-endian 32-bit ciphertext length, and the whole header is authenticated as associated data.
 * Receiving accepts only the exact next sequence, so replays, gaps and reorders fail.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace TorteTec.Protocol;

public sealed partial class SecureChannel : IDisposable
{
    private readonly byte[] _sendKey;
    private readonly byte[] _receiveKey;
    private readonly byte[] _sendNoncePrefix;
    private readonly byte[] _receiveNoncePrefix;
    /// <summary>
    /// Separate gates let one thread send while another receives; each direction's sequence counter
    /// is guarded only by its own gate.
    /// </summary>
    private readonly object _sendGate = new();
    private readonly object _receiveGate = new();
    private ulong _sendSequence;
    private ulong _expectedReceiveSequence;
    private bool _disposed;

    internal SecureChannel(DerivedSessionKeys keys)
    {
        // These are copies, so the channel stays usable after the DerivedSessionKeys instance is
        // disposed.
        _sendKey = keys.SendKey.ToArray();
        _receiveKey = keys.ReceiveKey.ToArray();
        _sendNoncePrefix = keys.SendNoncePrefix.ToArray();
        _receiveNoncePrefix = keys.ReceiveNoncePrefix.ToArray();
    }

    public byte[] Encrypt(SecureMessageType messageType, ReadOnlySpan<byte> plaintext)
    {
        lock (_sendGate)
        {
            return EncryptCore(messageType, plaintext);
        }
    }

    public DecryptedMessage Decrypt(ReadOnlySpan<byte> frame)
    {
        lock (_receiveGate)
        {
            return DecryptCore(frame);
        }
    }

    private DecryptedMessage DecryptCore(ReadOnlySpan<byte> frame)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // 36 bytes is the smallest frame: the header and tag around an empty payload.
        if (frame.Length < 20 + 16)
        {
            throw new ProtocolException("Secure frame is truncated.");
        }

        var header = frame[..20];
        ValidateMagicAndVersion(header);
        var messageType = (SecureMessageType)header[5];
        if (!Enum.IsDefined(messageType))
        {
            throw new ProtocolException("Secure frame message type is unknown.");
        }

        var sequence = BinaryPrimitives.ReadUInt64BigEndian(header[8..16]);
        // Any sequence other than the next expected one is rejected before decryption; the message
        // only tells an old number from one that skips ahead.
        if (sequence != _expectedReceiveSequence)
        {
            throw new ProtocolException(sequence < _expectedReceiveSequence
                ? "Secure frame was replayed."
                : "Secure frame arrived out of order.");
        }

        // A declared length above int.MaxValue makes the checked cast throw OverflowException
        // rather than ProtocolException.
        var ciphertextLength = checked((int)BinaryPrimitives.ReadUInt32BigEndian(header[16..20]));
        // Payloads are capped at 8 MiB, and the frame must be exactly header plus ciphertext plus
        // tag: a 100-byte ciphertext needs a 136-byte frame.
        if (ciphertextLength > 8388608 ||
            frame.Length != 20 + ciphertextLength + 16)
        {
            throw new ProtocolException("Secure frame length is invalid.");
        }

        var plaintext = new byte[ciphertextLength];
        var ciphertext = frame.Slice(20, ciphertextLength);
        var tag = frame.Slice(20 + ciphertextLength, 16);
        Span<byte> nonceBytes = stackalloc byte[12];
        BuildNonce(_receiveNoncePrefix, sequence, nonceBytes);
        try
        {
            using var aesGcm = new AesGcm(_receiveKey, 16);
            aesGcm.Decrypt(nonceBytes, ciphertext, tag, plaintext, header);
            // The counter advances only after the tag verifies, so a rejected frame leaves the
            // channel still expecting the same sequence.
            _expectedReceiveSequence++;
            return new(messageType, sequence, plaintext);
        }
        catch (CryptographicException)
        {
            CryptographicOperations.ZeroMemory(plaintext);
            throw;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(nonceBytes);
        }
    }

    private static void WriteHeader(Span<byte> header, SecureMessageType type, ulong sequence, int payloadLength)
    {
        ProtocolConstants.Magic.CopyTo(header[..4]);
        header[4] = 1;
        header[5] = (byte)type;
        header[6] = 0;
        header[7] = 0;
        BinaryPrimitives.WriteUInt64BigEndian(header[8..16], sequence);
        BinaryPrimitives.WriteUInt32BigEndian(header[16..20], checked((uint)payloadLength));
    }

    private static void ValidateMagicAndVersion(ReadOnlySpan<byte> header)
    {
        if (!header[..4].SequenceEqual(ProtocolConstants.Magic) || header[4] != 1)
        {
            throw new ProtocolException("Secure frame header is invalid.");
        }

        // WriteHeader always writes zeros into these two bytes, so any other value is refused.
        if (header[6] != 0 || header[7] != 0)
        {
            throw new ProtocolException("Secure frame uses unsupported flags.");
        }
    }

    private static void BuildNonce(ReadOnlySpan<byte> prefix, ulong sequence, Span<byte> nonce)
    {
        prefix.CopyTo(nonce[..4]);
        BinaryPrimitives.WriteUInt64BigEndian(nonce[4..], sequence);
    }

    public void Dispose()
    {
        // Locks are taken send first, then receive. Encrypt and Decrypt each hold only one of
        // them, so this order cannot deadlock with them.
        lock (_sendGate)
        {
            lock (_receiveGate)
            {
                if (_disposed)
                {
                    return;
                }

                CryptographicOperations.ZeroMemory(_sendKey);
                CryptographicOperations.ZeroMemory(_receiveKey);
                CryptographicOperations.ZeroMemory(_sendNoncePrefix);
                CryptographicOperations.ZeroMemory(_receiveNoncePrefix);
                _disposed = true;
            }
        }
    }
}

/// <summary>
/// Owns the decrypted payload array; Dispose zeroes it in place, so any reference to Payload sees
/// zeros afterwards.
/// </summary>
public sealed class DecryptedMessage : IDisposable
{
    private bool _disposed;

    internal DecryptedMessage(SecureMessageType messageType, ulong sequence, byte[] payload)
    {
        MessageType = messageType;
        Sequence = sequence;
        Payload = payload;
    }

    public SecureMessageType MessageType { get; }

    public ulong Sequence { get; }

    public byte[] Payload { get; }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        CryptographicOperations.ZeroMemory(Payload);
        _disposed = true;
    }
}
