/*
 * Converts bytes to and from a 32-symbol text alphabet at five bits per character, with no
 * padding. Encode emits a character whenever five bits have built up and zero-fills the final
 * partial group. Decode first runs Normalize, which strips separators, upper-cases letters and
 * maps the look-alikes I, L and O to digits, then discards any leftover bits that do not make a
 * whole byte.
 */
using System.Text;

namespace TorteTec.Protocol;

internal static class Base32
{
    /// <summary>
    /// Thirty-two symbols, so each index is a 5-bit value; I, L, O and U are absent, and Normalize
    /// does not remap U, so a U fails decoding.
    /// </summary>
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    public static string Encode(ReadOnlySpan<byte> data)
    {
        if (data.IsEmpty)
        {
            return string.Empty;
        }

        // The capacity is ceil(bits/5): 16 bytes give (128 + 4) / 5 = 26 characters, and the last
        // one holds two data bits and three zero bits.
        var builder = new StringBuilder((data.Length * 8 + 4) / 5);
        var buffer = 0;
        var bitsInBuffer = 0;
        foreach (var value in data)
        {
            buffer = (buffer << 8) | value;
            bitsInBuffer += 8;
            while (bitsInBuffer >= 5)
            {
                bitsInBuffer -= 5;
                builder.Append(Alphabet[(buffer >> bitsInBuffer) & 0x1F]);
            }
        }

        if (bitsInBuffer > 0)
        {
            builder.Append(Alphabet[(buffer << (5 - bitsInBuffer)) & 0x1F]);
        }

        return builder.ToString();
    }

    public static byte[] Decode(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var normalized = Normalize(text);
        if (normalized.Length == 0)
        {
            return [];
        }

        var output = new List<byte>(normalized.Length * 5 / 8);
        var buffer = 0;
        var bitsInBuffer = 0;
        foreach (var character in normalized)
        {
            var value = DecodeCharacter(character);
            if (value < 0)
            {
                throw new FormatException("Pairing code contains an invalid character.");
            }

            buffer = (buffer << 5) | value;
            bitsInBuffer += 5;
            if (bitsInBuffer >= 8)
            {
                bitsInBuffer -= 8;
                output.Add((byte)(buffer >> bitsInBuffer));
                // Masking keeps only the bits not yet written, so the buffer never holds more than
                // 12 bits.
                buffer &= (1 << bitsInBuffer) - 1;
            }
        }

        return [.. output];
    }

    public static string Normalize(string text)
    {
        var builder = new StringBuilder(text.Length);
        foreach (var character in text)
        {
            if (character is ' ' or '\t' or '\r' or '\n' or '-')
            {
                continue;
            }

            var normalized = char.ToUpperInvariant(character);
            normalized = normalized switch
            {
                'I' or 'L' => '1',
                'O' => '0',
                _ => normalized
            };
            builder.Append(normalized);
        }

        return builder.ToString();
    }

    private static int DecodeCharacter(char character) => Alphabet.IndexOf(character);
}
