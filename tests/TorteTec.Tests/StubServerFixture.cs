/*
 * Test helper: runs the stand-in servers (stubs/CalsazaStub) in this process on a free loopback
 * port, once for every test class that asks for it.
 */
using System.Net;
using System.Net.Sockets;
using CalsazaStub;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace TorteTec.Tests;

public sealed class StubServerFixture : IAsyncLifetime
{
    private WebApplication? _app;

    public Uri BaseUri { get; } = new($"http://127.0.0.1:{FreePort()}/");

    public Uri RelayUri => new($"ws://{BaseUri.Authority}/v1/relay");

    /// <summary>
    /// The real relay behind a route that overwrites every pairing id with one value, so two peers
    /// with different pairing codes meet, as they would through a relay that pairs them wrongly.
    /// </summary>
    public Uri MisroutingRelayUri => new($"ws://{BaseUri.Authority}/test/misrouting-relay");

    public async Task InitializeAsync()
    {
        _app = StubServer.Create(["--urls", BaseUri.GetLeftPart(UriPartial.Authority)]);
        _app.Map("/test/misrouting-relay", (HttpContext context, RelayHub relay) =>
        {
            context.Request.Headers["X-TorteTec-Pairing-Id"] = new string('0', 64);
            return relay.HandleAsync(context);
        });
        await _app.StartAsync();
    }

    public async Task DisposeAsync()
    {
        if (_app is not null)
        {
            await _app.DisposeAsync();
        }
    }

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
