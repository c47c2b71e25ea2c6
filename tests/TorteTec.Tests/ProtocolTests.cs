/*
 * The protocol library's own jobs: pairing codes typed back by a person, the broker key agreement
 * that lets host and viewer reach the same code, and the encrypted frame channel built from
 * session keys.
 */
using System.Security.Cryptography;
using TorteTec.Protocol;

namespace TorteTec.Tests;

public sealed class PairingCodeTests
{
    [Fact]
    public void DisplayValueTypedLooselyParsesToTheSameCode()
    {
        // A fixed secret of bytes 0 to 15 gives the same code on every run, so the loose typing
        // below has known characters to change.
        using var code = PairingCode.FromSecret(Enumerable.Range(0, 16).Select(value => (byte)value).ToArray());
        // Simulates sloppy typing: lowercase, spaces instead of dashes, and the letters 'l' and
        // 'o' typed for the digits 1 and 0.
        var typed = code.DisplayValue.ToLowerInvariant().Replace('-', ' ').Replace('1', 'l').Replace('0', 'o');
        // Proves the fixed display value really contains a 1 or 0, so the letter-for-digit swap is
        // actually tested.
        Assert.NotEqual(code.DisplayValue.ToLowerInvariant().Replace('-', ' '), typed);

        // Leading and trailing whitespace, including a newline, must not affect parsing.
        using var parsed = PairingCode.Parse(" " + typed + "\n");

        Assert.Equal(code.PairingId, parsed.PairingId);
        // Parsing goes back to the canonical form, so the display value matches the original
        // exactly, not the typed text.
        Assert.Equal(code.DisplayValue, parsed.DisplayValue);
    }

    [Fact]
    public void MalformedTextIsRefused()
    {
        using var code = PairingCode.Generate();
        var text = code.DisplayValue;

        // A wrong first character and a value one character short must both be refused.
        Assert.Throws<FormatException>(() => PairingCode.Parse("U" + text[1..]));
        Assert.Throws<FormatException>(() => PairingCode.Parse(text[..^1]));
        // The last character carries two data bits and three spare bits; '1' sets a spare bit.
        Assert.Throws<FormatException>(() => PairingCode.Parse(text[..^1] + "1"));
    }
}

public sealed class BrokerKeyAgreementTests
{
    /// <summary>
    /// A 22-character request id made only of letters, '-' and '_'; tests below show that 21
    /// characters, or an added '=', are refused.
    /// </summary>
    private const string RequestId = "AbCdEfGhIjKlMnOpQrSt-_";

    [Fact]
    public void HostAndViewerDeriveTheSameCode()
    {
        using var host = new BrokerKeyAgreement(PeerRole.Host);
        using var viewer = new BrokerKeyAgreement(PeerRole.Viewer);

        // The host types the device code with a dash and spaces and the viewer without; both must
        // reach the same pairing id, so separators are ignored.
        using var hostCode = host.DerivePairingCode(viewer.PublicKey, RequestId, "123-456 789");
        using var viewerCode = viewer.DerivePairingCode(host.PublicKey, RequestId, "123456789");
        // Changing only the first character of the request id changes the result, so the request
        // id is part of the derivation.
        using var otherRequest = viewer.DerivePairingCode(host.PublicKey, "ZbCdEfGhIjKlMnOpQrSt-_", "123456789");

        Assert.Equal(hostCode.PairingId, viewerCode.PairingId);
        Assert.NotEqual(hostCode.PairingId, otherRequest.PairingId);
    }

    [Fact]
    public void BadInputsAreRefused()
    {
        using var host = new BrokerKeyAgreement(PeerRole.Host);
        using var viewer = new BrokerKeyAgreement(PeerRole.Viewer);
        using var otherCurve = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP384);
        var p384Key = Convert.ToBase64String(otherCurve.ExportSubjectPublicKeyInfo());

        Assert.Throws<FormatException>(() => host.DerivePairingCode(viewer.PublicKey, RequestId[1..], "123456789"));
        Assert.Throws<FormatException>(() => host.DerivePairingCode(viewer.PublicKey, RequestId + "=", "123456789"));
        // A device code of eight digits is refused; nine are required.
        Assert.Throws<FormatException>(() => host.DerivePairingCode(viewer.PublicKey, RequestId, "12345678"));
        // A well-formed public key on the P-384 curve is still refused.
        Assert.Throws<FormatException>(() => host.DerivePairingCode(p384Key, RequestId, "123456789"));
    }
}

public sealed class SecureChannelTests
{
    /// <summary>
    /// Both sides must use the same transcript hash and shared secret; only the pairing secret and
    /// the role change between channels.
    /// </summary>
    private static readonly byte[] Transcript = SHA256.HashData("transcript"u8);
    private static readonly byte[] SharedSecret = RandomNumberGenerator.GetBytes(32);

    /// <summary>
    /// The keys object is disposed once its channel exists, so each channel keeps working after the
    /// keys that made it are gone.
    /// </summary>
    private static SecureChannel Channel(PeerRole role, byte[] pairingSecret)
    {
        using var keys = DerivedSessionKeys.Create(role, pairingSecret, SharedSecret, Transcript);
        return keys.CreateChannel();
    }

    [Fact]
    public void FramesTravelBothWaysInOrder()
    {
        var secret = RandomNumberGenerator.GetBytes(16);
        using var host = Channel(PeerRole.Host, secret);
        using var viewer = Channel(PeerRole.Viewer, secret);

        // Three rounds both ways show that each direction numbers its frames separately, starting
        // at 0 and going up by one.
        for (var index = 0; index < 3; index++)
        {
            using var atViewer = viewer.Decrypt(host.Encrypt(SecureMessageType.ScreenFrame, [(byte)index, 1, 2]));
            using var atHost = host.Decrypt(viewer.Encrypt(SecureMessageType.RemoteInput, [(byte)index]));

            Assert.Equal(SecureMessageType.ScreenFrame, atViewer.MessageType);
            Assert.Equal((ulong)index, atViewer.Sequence);
            Assert.Equal(new byte[] { (byte)index, 1, 2 }, atViewer.Payload);
            Assert.Equal(new byte[] { (byte)index }, atHost.Payload);
        }
    }

    [Fact]
    public void ReplaysGapsTamperingAndForeignKeysAreRefused()
    {
        var secret = RandomNumberGenerator.GetBytes(16);
        using var host = Channel(PeerRole.Host, secret);
        using var viewer = Channel(PeerRole.Viewer, secret);
        // The stranger has the same shared secret and transcript but another pairing secret, so
        // only that secret separates it from the viewer.
        using var stranger = Channel(PeerRole.Viewer, RandomNumberGenerator.GetBytes(16));
        var first = host.Encrypt(SecureMessageType.Heartbeat, [1]);
        var second = host.Encrypt(SecureMessageType.Heartbeat, [2]);

        Assert.ThrowsAny<CryptographicException>(() => stranger.Decrypt(first));
        // Decrypting the second frame before the first is refused as a gap.
        Assert.Throws<ProtocolException>(() => viewer.Decrypt(second));
        var header = (byte[])first.Clone();
        // Byte 5 of a frame carries its message type. Changing it breaks authentication, so the
        // header is covered by the tag.
        header[5] = (byte)SecureMessageType.EndSession;
        Assert.ThrowsAny<CryptographicException>(() => viewer.Decrypt(header));
        var tag = (byte[])first.Clone();
        tag[^1] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => viewer.Decrypt(tag));
        // The first frame still decrypts after the refused attempts above, so a failed decrypt
        // does not move the expected sequence forward.
        viewer.Decrypt(first).Dispose();
        // The same frame a second time is refused as a replay.
        Assert.Throws<ProtocolException>(() => viewer.Decrypt(first));
    }

    [Fact]
    public void KeysMakeOnlyOneChannel()
    {
        // Any pairing secret works here; the test only checks that a second CreateChannel on the
        // same keys throws.
        using var keys = DerivedSessionKeys.Create(PeerRole.Host, new byte[16], SharedSecret, Transcript);
        keys.CreateChannel().Dispose();

        Assert.Throws<InvalidOperationException>(() => keys.CreateChannel());
    }
}
