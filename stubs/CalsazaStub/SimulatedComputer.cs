/*
 * Stand-in for the remote computer a viewer connects to. At start it registers with the broker
 * stand-in under a fixed 9-digit code, and it also waits at the relay under a fresh pairing code
 * whose display value it prints, for a viewer without the broker. For each request it derives the
 * pairing code with the project's own BrokerKeyAgreement, accepts, and plays the host over the
 * project's own SecurePeerSession: it reads the introduction, answers with a consent decision
 * (--consent approve, view or refuse; one hour), sends screen information and JPEG frames drawn
 * with System.Drawing (--frames of them, frame number visible) with heartbeats, prints each line of
 * remote input it gets, and ends the session.
 */
using System.Drawing;
using System.Drawing.Imaging;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using TorteTec.Protocol;

namespace CalsazaStub;

internal sealed class SimulatedComputer(
    BrokerStub broker,
    IServer server,
    IHostApplicationLifetime lifetime,
    IConfiguration configuration) : BackgroundService
{
    public const string DeviceCode = "314159265";
    private const int FrameWidth = 640;
    private const int FrameHeight = 360;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await Task.Delay(Timeout.Infinite, lifetime.ApplicationStarted).ContinueWith(_ => { }, TaskScheduler.Default);
        var http = server.Features.Get<IServerAddressesFeature>()!.Addresses
            .First(address => address.StartsWith("http://", StringComparison.Ordinal));
        var relayUri = new Uri("ws://" + new Uri(http).Authority + "/v1/relay");
        using var agreement = new BrokerKeyAgreement(PeerRole.Host);
        var registration = broker.Register("Simulated remote computer", agreement.PublicKey, null, DeviceCode);
        Console.WriteLine($"Simulated remote computer: ID {DeviceCode[..3]} {DeviceCode[3..6]} {DeviceCode[6..]}");
        var waitingWithPairingCode = WaitWithPairingCodesAsync(relayUri, stoppingToken);
        while (!stoppingToken.IsCancellationRequested)
        {
            foreach (var request in broker.Poll(registration.PresenceToken) ?? [])
            {
                var pairingCode = agreement.DerivePairingCode(request.ViewerPublicKey, request.RequestId, DeviceCode);
                var ticket = broker.Accept(request.RequestId, registration.PresenceToken, pairingCode.PairingId);
                Console.WriteLine($"Simulated remote computer: accepted a {request.ViewerIdentityKind} request from {request.ViewerDisplayName}.");
                _ = RunSessionAsync(relayUri, pairingCode, ticket, stoppingToken);
            }

            await Task.Delay(250, stoppingToken).ContinueWith(_ => { }, TaskScheduler.Default);
        }

        await waitingWithPairingCode;
    }

    private async Task WaitWithPairingCodesAsync(Uri relayUri, CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            var pairingCode = PairingCode.Generate();
            Console.WriteLine($"Simulated remote computer: pairing code {pairingCode.DisplayValue}");
            await RunSessionAsync(relayUri, pairingCode, null, stoppingToken);
        }
    }

    private async Task RunSessionAsync(Uri relayUri, PairingCode pairingCode, string? ticket, CancellationToken stoppingToken)
    {
        using (pairingCode)
        {
            try
            {
                await using var session = await SecurePeerSession.EstablishAsync(relayUri, PeerRole.Host, pairingCode, stoppingToken, ticket);
                using var message = await session.ReceiveAsync(stoppingToken);
                if (message.MessageType != SecureMessageType.ViewerIntroduction)
                {
                    throw new ProtocolException("The viewer did not introduce itself.");
                }

                var introduction = ProtocolJson.Deserialize<ViewerIntroduction>(message.Payload);
                Console.WriteLine($"Simulated remote computer: {introduction.OperatorName} connects: {introduction.Reason}");
                var granted = configuration["consent"] switch
                {
                    "refuse" => SessionPermission.None,
                    "view" => introduction.RequestedPermissions & SessionPermission.ViewScreen,
                    _ => introduction.RequestedPermissions
                };
                await session.SendJsonAsync(
                    SecureMessageType.ConsentDecision,
                    new ConsentDecision(granted != SessionPermission.None, granted, DateTimeOffset.UtcNow.AddHours(1)),
                    stoppingToken);
                if (granted != SessionPermission.None)
                {
                    await SendScreenAsync(session, stoppingToken);
                }
                else
                {
                    await session.EndAsync("refused", stoppingToken);
                }

                Console.WriteLine("Simulated remote computer: session ended.");
            }
            catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
            {
                Console.WriteLine($"Simulated remote computer: session failed: {exception.Message}");
            }
        }
    }

    private async Task SendScreenAsync(SecurePeerSession session, CancellationToken stoppingToken)
    {
        using var viewerGone = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        var reading = PrintInputAsync(session, viewerGone, stoppingToken);
        await session.SendJsonAsync(
            SecureMessageType.ScreenInformation,
            new ScreenInformation(1280, 720, 0, 0, FrameWidth, FrameHeight),
            stoppingToken);
        var frames = int.TryParse(configuration["frames"], out var count) ? count : 20;
        for (var frame = 1; frame <= frames && !viewerGone.IsCancellationRequested; frame++)
        {
            await session.SendAsync(SecureMessageType.Heartbeat, ReadOnlyMemory<byte>.Empty, stoppingToken);
            await session.SendAsync(SecureMessageType.ScreenFrame, DrawFrame(frame), stoppingToken);
            await Task.Delay(500, viewerGone.Token).ContinueWith(_ => { }, TaskScheduler.Default);
        }

        // Ending closes the socket, which also ends the input reader; a receive is never cancelled,
        // because that would abort the socket before EndSession leaves.
        await session.EndAsync("simulation-finished", stoppingToken);
        await reading;
    }

    /// <summary>
    /// Prints each line of input until the viewer ends the session, then cancels the frames.
    /// </summary>
    private static async Task PrintInputAsync(SecurePeerSession session, CancellationTokenSource viewerGone, CancellationToken stoppingToken)
    {
        try
        {
            while (true)
            {
                using var message = await session.ReceiveAsync(stoppingToken);
                if (message.MessageType == SecureMessageType.EndSession)
                {
                    break;
                }

                if (message.MessageType == SecureMessageType.RemoteInput)
                {
                    Console.WriteLine($"Simulated remote computer: input: {ProtocolJson.Deserialize<RemoteInputEvent>(message.Payload).Text}");
                }
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
        }

        await viewerGone.CancelAsync();
    }

    private static byte[] DrawFrame(int frame)
    {
        using var bitmap = new Bitmap(FrameWidth, FrameHeight);
        using (var graphics = Graphics.FromImage(bitmap))
        using (var font = new Font(FontFamily.GenericSansSerif, 28))
        {
            graphics.Clear(Color.FromArgb(30, 60 + frame * 7 % 120, 120));
            graphics.FillRectangle(Brushes.Orange, frame * 23 % (FrameWidth - 80), 250, 80, 60);
            graphics.DrawString($"Simulated remote computer\nFrame {frame}", font, Brushes.White, 40, 60);
        }

        using var jpeg = new MemoryStream();
        bitmap.Save(jpeg, ImageFormat.Jpeg);
        return jpeg.ToArray();
    }
}
