/*
 * Implements HKDF with HMAC-SHA256. Extract keys the HMAC with the salt over the input key
 * material. Expand chains blocks T(i) = HMAC(PRK, T(i-1) | info | i) until the requested length is
 * filled.
 */
using System.Security.Cryptography;

namespace TorteTec.Protocol;

internal static class Hkdf
{
    public static byte[] Extract(ReadOnlySpan<byte> salt, ReadOnlySpan<byte> inputKeyMaterial)
    {
        return HMACSHA256.HashData(salt, inputKeyMaterial);
    }

    public static byte[] Expand(ReadOnlySpan<byte> pseudoRandomKey, ReadOnlySpan<byte> info, int length)
    {
        // A one-byte counter allows at most 255 blocks of 32 bytes, which is 8160 bytes.
        if (length is <= 0 or > 255 * 32)
        {
            throw new ArgumentOutOfRangeException(nameof(length));
        }

        var output = new byte[length];
        var previous = Array.Empty<byte>();
        var offset = 0;
        byte counter = 1;
        while (offset < length)
        {
            var material = new byte[previous.Length + info.Length + 1];
            previous.CopyTo(material, 0);
            info.CopyTo(material.AsSpan(previous.Length));
            material[^1] = counter;
            var block = HMACSHA256.HashData(pseudoRandomKey, material);
            CryptographicOperations.ZeroMemory(material);
            if (previous.Length != 0)
            {
                CryptographicOperations.ZeroMemory(previous);
            }

            previous = block;
            // The last block is truncated, so a request for 4 bytes returns the first 4 bytes of
            // T(1).
            var copied = Math.Min(block.Length, length - offset);
            block.AsSpan(0, copied).CopyTo(output.AsSpan(offset));
            offset += copied;
            counter++;
        }

        CryptographicOperations.ZeroMemory(previous);
        return output;
    }
}
