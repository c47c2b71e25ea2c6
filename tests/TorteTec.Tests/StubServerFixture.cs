/*
 * Test helpers: the settings folder of every test run is a fresh temporary one, never the user's;
 * tests run one at a time, because the interface language and the start's settings are
 * process-wide; and the stand-in servers (stubs/CalsazaStub) run in this process on free loopback
 * ports, with the start's settings pointing at them, for every test class in the "stub"
 * collection.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using CalsazaStub;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorteTec.Tests;

internal static class TestSettings
{
    [ModuleInitializer]
    internal static void UseTemporarySettingsFolder() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("tortetec-tests-").FullName);
}

[CollectionDefinition("stub")]
public sealed class StubCollection : ICollectionFixture<StubServerFixture>;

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
        var urls = $"{BaseUri.GetLeftPart(UriPartial.Authority)};https://127.0.0.1:{FreePort()}";
        _app = StubServer.Create(["--urls", urls, "--frames", "3"]);
        _app.Map("/test/misrouting-relay", (HttpContext context, RelayHub relay) =>
        {
            context.Request.Headers["X-TorteTec-Pairing-Id"] = new string('0', 64);
            return relay.HandleAsync(context);
        });
        await _app.StartAsync();
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "TorteTec.slnx")))
        {
            root = Path.GetDirectoryName(root)!;
        }

        Environment.SetEnvironmentVariable("TORTETEC_BROKER_URL", BaseUri.ToString());
        Environment.SetEnvironmentVariable("TORTETEC_IDENTITY_URL", BaseUri.ToString());
        Environment.SetEnvironmentVariable("TORTETEC_RELAY_URL", RelayUri.ToString());
        Environment.SetEnvironmentVariable("TORTETEC_DEVICE_TOKEN", "test-device-token");
        Environment.SetEnvironmentVariable("BROWSER", Path.Combine(root, "stubs", "browser"));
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
