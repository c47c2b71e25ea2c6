/*
 * The remote-session jobs against the stand-in servers: connecting to a device by its 9-digit ID or
 * its pairing code through the start, the host side of the broker, and the rules ViewerSession
 * holds a host to.
 */
using System.Drawing.Imaging;
using TorteTec.Protocol;
using TorteTec.Windows;

namespace TorteTec.Tests;

[Collection("stub")]
public sealed class RemoteSessionTests(StubServerFixture stub)
{
    [Fact]
    public async Task ConnectByIdShowsTheSimulatedComputersScreen()
    {
        var output = new StringWriter();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));

        var exitCode = await Windows.Program.RunAsync(
            ["connect", "314 159 265", "--reason", "Printer help"], TextReader.Null, output, output, timeout.Token);

        Assert.True(exitCode == 0, output.ToString());
        Assert.Contains(I18n.T("Main.SendingGuestRequest"), output.ToString());
        Assert.Contains(I18n.T("Session.ActiveViewOnly"), output.ToString());
        // The saved-frame message carries the frame count, the full path of frame.png in the
        // working folder, and the frame's width and height.
        Assert.Contains(I18n.F("Main.FrameSaved", 3, Path.GetFullPath("frame.png"), 640, 360), output.ToString());
        Assert.Contains(I18n.T("Session.EndedByHost"), output.ToString());
        using var saved = new Bitmap("frame.png");
        Assert.Equal(new Size(640, 360), saved.Size);
    }

    [Fact]
    public async Task ConnectByPairingCodeRunsTheSessionWithoutTheBroker()
    {
        using var code = PairingCode.Generate();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        // The host side is started but not awaited, so it waits at the relay while the program
        // connects as the viewer.
        var host = PlayHostAsync(code, async session =>
        {
            await Approve(session, SessionPermission.ViewScreen, timeout.Token);
            await session.SendAsync(SecureMessageType.ScreenFrame, Jpeg(64, 32), timeout.Token);
            await session.EndAsync("done", timeout.Token);
        }, timeout.Token);
        var output = new StringWriter();

        // A lowercase pairing code goes straight to the relay. The "--name" value reaches the host
        // as the OperatorName of the viewer's introduction.
        var exitCode = await Windows.Program.RunAsync(
            ["connect", code.DisplayValue.ToLowerInvariant(), "--reason", "Help", "--name", "Ann"], TextReader.Null, output, output, timeout.Token);

        Assert.Equal("Ann", (await host).OperatorName);
        Assert.True(exitCode == 0, output.ToString());
        Assert.Contains(I18n.F("Main.FrameSaved", 1, Path.GetFullPath("frame.png"), 64, 32), output.ToString());
    }

    [Fact]
    public async Task MistypedIdIsRefusedBeforeAnyRequest()
    {
        var output = new StringWriter();

        // The first call has eight digits. The second has nine digits but no registered device, so
        // it reaches the broker and fails there.
        var exitCode = await Windows.Program.RunAsync(["connect", "31415926", "--reason", "Help"], TextReader.Null, output, output, CancellationToken.None);
        var unknown = await Windows.Program.RunAsync(["connect", "999999999", "--reason", "Help"], TextReader.Null, output, output, CancellationToken.None);

        Assert.Equal(1, exitCode);
        Assert.Equal(1, unknown);
        // The exact output shows that the eight-digit ID printed only its error and never
        // announced a request.
        Assert.Equal(
            [I18n.T("Main.DestinationMustBeNineDigits"), I18n.T("Main.SendingGuestRequest"), I18n.T("Error.HostNotFound")],
            output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
    }

    [Fact]
    public async Task HostSeesAcceptsAndRejectsRequestsUntilUnregistered()
    {
        // Both clients share one device identity; only the device token differs between host and
        // viewer.
        using var identity = LocalDeviceIdentity.LoadOrCreate();
        using var hostBroker = new CalsazaBrokerClient(stub.BaseUri, "host-device-token", identity);
        using var viewerBroker = new CalsazaBrokerClient(stub.BaseUri, "viewer-device-token", identity);
        using var hostKeys = new BrokerKeyAgreement(PeerRole.Host);
        using var viewerKeys = new BrokerKeyAgreement(PeerRole.Viewer);
        var token = CancellationToken.None;
        // Registration gives the host a nine-digit device code to share and a presence token that
        // every later host call needs.
        var registration = await hostBroker.RegisterHostAsync("Test host", hostKeys.PublicKey, token);
        // The trailing 1 is the requested permissions value, which the host sees again in the
        // polled request.
        var created = await viewerBroker.CreateConnectionAsync(registration.DeviceCode, viewerKeys.PublicKey, "Help", 1, token);

        // Exactly one request must be waiting after one CreateConnectionAsync call.
        var request = Assert.Single(await hostBroker.PollHostAsync(registration.PresenceToken, token));
        // Each side derives the pairing code from the other side's public key, the request id and
        // the device code, so the broker never learns the code itself.
        using var hostCode = hostKeys.DerivePairingCode(request.ViewerPublicKey, request.RequestId, registration.DeviceCode);
        using var viewerCode = viewerKeys.DerivePairingCode(created.HostPublicKey, created.RequestId, registration.DeviceCode);
        // The host hands only its PairingId to the broker. The viewer reads it back and compares
        // it with its own derivation.
        var acceptance = await hostBroker.AcceptAsync(request.RequestId, registration.PresenceToken, hostCode.PairingId, token);
        var accepted = await viewerBroker.GetConnectionAsync(created.RequestId, token);

        // With no account token set, the request reaches the host as "guest".
        Assert.Equal(("Help", "guest", 1), (request.Reason, request.ViewerIdentityKind, request.RequestedPermissions));
        Assert.Equal(9, registration.DeviceCode.Length);
        Assert.NotEmpty(acceptance.RelayTicket);
        Assert.Equal(CalsazaBrokerClient.Accepted, accepted.Status);
        Assert.Equal(viewerCode.PairingId, accepted.PairingId);
        Assert.NotNull(accepted.RelayTicket);
        // An accepted request no longer appears when the host polls.
        Assert.Empty(await hostBroker.PollHostAsync(registration.PresenceToken, token));

        var second = await viewerBroker.CreateConnectionAsync(registration.DeviceCode, viewerKeys.PublicKey, "Again", 1, token);
        await hostBroker.RejectAsync(second.RequestId, registration.PresenceToken, token);
        Assert.Equal(CalsazaBrokerClient.Rejected, (await viewerBroker.GetConnectionAsync(second.RequestId, token)).Status);
        // Once a request is rejected, a later accept for it fails with a broker error.
        await Assert.ThrowsAsync<CalsazaBrokerException>(() => hostBroker.AcceptAsync(second.RequestId, registration.PresenceToken, hostCode.PairingId, token));

        // After unregistering, the same device code is unknown, and new requests get the error
        // "host_not_found".
        await hostBroker.UnregisterHostAsync(registration.PresenceToken, token);
        var gone = await Assert.ThrowsAsync<CalsazaBrokerException>(() =>
            viewerBroker.CreateConnectionAsync(registration.DeviceCode, viewerKeys.PublicKey, "Help", 1, token));
        Assert.Equal("host_not_found", gone.Error);
    }

    [Theory]
    [InlineData("grants more than was asked")]
    [InlineData("expires too late")]
    [InlineData("sends a frame before screen information")]
    [InlineData("sends a JPEG of another size")]
    public async Task HostBreakingTheRulesEndsTheSession(string rule)
    {
        using var code = PairingCode.Generate();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var host = PlayHostAsync(code, async session =>
        {
            // The Approve helper's one hour is allowed, while three hours counts as expiring too
            // late.
            var expiry = DateTimeOffset.UtcNow.AddHours(rule == "expires too late" ? 3 : 1);
            // Control is granted here but the viewer below asks only for ViewScreen.
            var permissions = rule == "grants more than was asked"
                ? SessionPermission.ViewScreen | SessionPermission.ControlKeyboardMouse
                : SessionPermission.ViewScreen;
            await session.SendJsonAsync(SecureMessageType.ConsentDecision, new ConsentDecision(true, permissions, expiry), timeout.Token);
            if (rule != "sends a frame before screen information")
            {
                // The last two values, 64 and 32, match the JPEG size sent in the passing cases,
                // so a 48-wide JPEG does not match.
                await session.SendJsonAsync(SecureMessageType.ScreenInformation, new ScreenInformation(1920, 1080, 0, 0, 64, 32), timeout.Token);
            }

            await session.SendAsync(SecureMessageType.ScreenFrame, Jpeg(rule == "sends a JPEG of another size" ? 48 : 64, 32), timeout.Token);
            // Keeps the host connected until the viewer reacts to the broken rule.
            await session.ReceiveAsync(timeout.Token);
        }, timeout.Token);
        var viewer = new ViewerSession(stub.RelayUri, code);
        var frames = 0;

        // Every rule must end the viewer's run with a ProtocolException, not with some other
        // error.
        await Assert.ThrowsAsync<ProtocolException>(() => viewer.RunAsync(
            new ViewerIntroduction("Ann", "Help", SessionPermission.ViewScreen),
            _ => { },
            _ => { },
            frame => { frames++; frame.Dispose(); },
            _ => { },
            timeout.Token));
        // No frame may reach the caller, even when the frame itself is valid and the broken rule
        // came earlier in the consent decision.
        Assert.Equal(0, frames);
        // Awaiting the host shows any failure of the host script.
        await host;
    }

    /// <summary>
    /// The viewer always asks for control; only what the host grants changes.
    /// </summary>
    [Theory]
    [InlineData(SessionPermission.ViewScreen, SecureMessageType.EndSession)]
    [InlineData(SessionPermission.ViewScreen | SessionPermission.ControlKeyboardMouse, SecureMessageType.RemoteInput)]
    public async Task InputLeavesOnlyWhenControlWasGranted(SessionPermission granted, SecureMessageType hostReceives)
    {
        using var code = PairingCode.Generate();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var inputSent = new TaskCompletionSource();
        // Starts at a type neither case expects, so the test fails if the host never records a
        // message.
        var received = SecureMessageType.KeyConfirmation;
        var host = PlayHostAsync(code, async session =>
        {
            await Approve(session, granted, timeout.Token);
            // The host waits until the viewer has sent its input, then sends EndSession. The next
            // message it receives is the input if the input was sent, and otherwise the viewer's
            // own EndSession.
            await inputSent.Task.WaitAsync(timeout.Token);
            await session.SendAsync(SecureMessageType.EndSession, ReadOnlyMemory<byte>.Empty, timeout.Token);
            using var next = await session.ReceiveAsync(timeout.Token);
            received = next.MessageType;
        }, timeout.Token);
        var viewer = new ViewerSession(stub.RelayUri, code);
        var running = viewer.RunAsync(
            new ViewerIntroduction("Ann", "Help", SessionPermission.ViewScreen | SessionPermission.ControlKeyboardMouse),
            _ => { },
            _ => { },
            frame => frame.Dispose(),
            _ => { },
            timeout.Token);
        // Input may only be sent once the session is active, so the test checks every 10 ms until
        // it is.
        while (!viewer.IsActive)
        {
            await Task.Delay(10, timeout.Token);
        }

        await viewer.SendInputAsync(new RemoteInputEvent("typed"), timeout.Token);
        // The host is told to go on only after SendInputAsync has returned, so the input, if it is
        // sent at all, goes before the EndSession.
        inputSent.SetResult();
        await running;
        await host;

        Assert.Equal(hostReceives, received);
    }

    /// <summary>
    /// Waits at the relay as the host, reads the viewer's introduction, then runs the script.
    /// </summary>
    private async Task<ViewerIntroduction> PlayHostAsync(PairingCode code, Func<SecurePeerSession, Task> script, CancellationToken token)
    {
        // Waits at the relay as the host. The first message received is taken as the viewer's
        // introduction and parsed only after the script finishes.
        await using var session = await SecurePeerSession.EstablishAsync(stub.RelayUri, PeerRole.Host, code, token);
        using var message = await session.ReceiveAsync(token);
        await script(session);
        return ProtocolJson.Deserialize<ViewerIntroduction>(message.Payload);
    }

    private static async Task Approve(SecurePeerSession session, SessionPermission permissions, CancellationToken token)
    {
        // A one-hour expiry and a 64×32 screen description make up the approval that the passing
        // tests rely on.
        await session.SendJsonAsync(SecureMessageType.ConsentDecision, new ConsentDecision(true, permissions, DateTimeOffset.UtcNow.AddHours(1)), token);
        await session.SendJsonAsync(SecureMessageType.ScreenInformation, new ScreenInformation(1920, 1080, 0, 0, 64, 32), token);
    }

    private static byte[] Jpeg(int width, int height)
    {
        // A blank bitmap is enough; only the JPEG encoding and its size matter to the viewer's
        // checks.
        using var bitmap = new Bitmap(width, height);
        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Jpeg);
        return stream.ToArray();
    }
}
