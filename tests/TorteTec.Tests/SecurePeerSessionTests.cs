/*
 * The secure peer session job: a host and a viewer meet at the stand-in relay, agree on keys from
 * their pairing code, and carry session messages both ways; plus the JSON rules every session
 * message passes through.
 */
using System.Security.Cryptography;
using TorteTec.Protocol;

namespace TorteTec.Tests;

[Collection("stub")]
public sealed class SecurePeerSessionTests(StubServerFixture stub)
{
    [Fact]
    public async Task SessionsWithOnePairingCodeExchangeMessagesInOrder()
    {
        // The viewer uses a copy parsed from the host code's display text, so the text form must
        // carry the whole code.
        using var code = PairingCode.Generate();
        using var typed = PairingCode.Parse(code.DisplayValue);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // The host is started without awaiting, so the viewer can join it at the relay while the
        // host waits.
        var hostTask = SecurePeerSession.EstablishAsync(stub.RelayUri, PeerRole.Host, code, timeout.Token);
        await using var viewer = await SecurePeerSession.EstablishAsync(stub.RelayUri, PeerRole.Viewer, typed, timeout.Token);
        await using var host = await hostTask;

        // All messages are sent before any is received; each side then reads them in the order the
        // other sent them.
        await viewer.SendJsonAsync(SecureMessageType.ViewerIntroduction, new ViewerIntroduction("Ann", "Printer", SessionPermission.ViewScreen), timeout.Token);
        await host.SendAsync(SecureMessageType.ScreenFrame, new byte[] { 1, 2, 3 }, timeout.Token);
        await host.SendAsync(SecureMessageType.Heartbeat, ReadOnlyMemory<byte>.Empty, timeout.Token);

        using var introduction = await host.ReceiveAsync(timeout.Token);
        Assert.Equal(SecureMessageType.ViewerIntroduction, introduction.MessageType);
        Assert.Equal("Printer", ProtocolJson.Deserialize<ViewerIntroduction>(introduction.Payload).Reason);
        using var frame = await viewer.ReceiveAsync(timeout.Token);
        Assert.Equal(new byte[] { 1, 2, 3 }, frame.Payload);
        using var heartbeat = await viewer.ReceiveAsync(timeout.Token);
        Assert.Equal(SecureMessageType.Heartbeat, heartbeat.MessageType);

        // Ending on one side delivers EndSession to the other side, which then ends its own
        // session.
        await host.EndAsync("done", timeout.Token);
        using var end = await viewer.ReceiveAsync(timeout.Token);
        Assert.Equal(SecureMessageType.EndSession, end.MessageType);
        await viewer.EndAsync("done", timeout.Token);
    }

    [Fact]
    public async Task DifferentPairingCodesFailKeyConfirmation()
    {
        using var hostCode = PairingCode.Generate();
        using var viewerCode = PairingCode.Generate();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));

        // The misrouting route makes two peers with different codes meet, so key confirmation, not
        // the relay, must catch the mismatch.
        var hostTask = SecurePeerSession.EstablishAsync(stub.MisroutingRelayUri, PeerRole.Host, hostCode, timeout.Token);
        var viewerTask = SecurePeerSession.EstablishAsync(stub.MisroutingRelayUri, PeerRole.Viewer, viewerCode, timeout.Token);

        // Both sides must fail with a cryptographic error.
        await Assert.ThrowsAnyAsync<CryptographicException>(() => hostTask);
        await Assert.ThrowsAnyAsync<CryptographicException>(() => viewerTask);
    }

    [Fact]
    public void JsonRefusesUnknownMembersAndNull()
    {
        Assert.Throws<ProtocolException>(() => ProtocolJson.Deserialize<RemoteInputEvent>("{\"text\":\"a\",\"extra\":1}"u8));
        Assert.Throws<ProtocolException>(() => ProtocolJson.Deserialize<RemoteInputEvent>("null"u8));
        Assert.Throws<ProtocolException>(() => ProtocolJson.Deserialize<RemoteInputEvent>("{"u8));
        Assert.Equal("a", ProtocolJson.Deserialize<RemoteInputEvent>("{\"text\":\"a\"}"u8).Text);
    }
}
