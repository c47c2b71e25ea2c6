/*
 * Stand-in server wiring: builds the one ASP.NET Core app that hosts every stand-in on loopback
 * (relay, broker, Calsaza ID sign-in, simulated remote computer), so the program and the tests start
 * it the same way. JSON is snake_case as the client expects; the https address, which serves the
 * sign-in verification page, uses a self-signed certificate made at start.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace CalsazaStub;

internal static class StubServer
{
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
        {
            builder.WebHost.UseUrls("http://127.0.0.1:5080", "https://127.0.0.1:5443");
        }

        var certificate = SelfSignedCertificate();
        builder.WebHost.ConfigureKestrel(kestrel =>
            kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
        builder.Services.ConfigureHttpJsonOptions(json =>
            json.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        builder.Services.AddSingleton<RelayHub>();
        builder.Services.AddSingleton<BrokerStub>();
        builder.Services.AddSingleton<IdentityStub>();
        builder.Services.AddHostedService<SimulatedComputer>();
        var app = builder.Build();
        app.UseWebSockets();
        app.Map("/v1/relay", (HttpContext context, RelayHub relay) => relay.HandleAsync(context));
        BrokerStub.Map(app);
        IdentityStub.Map(app);
        return app;
    }

    private static X509Certificate2 SelfSignedCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(7));
    }
}
