/*
 * Stand-in server wiring: builds the one ASP.NET Core app that hosts every stand-in service on
 * loopback, so the program and the tests start it the same way.
 */
namespace CalsazaStub;

internal static class StubServer
{
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
        {
            builder.WebHost.UseUrls("http://127.0.0.1:5080");
        }

        builder.Services.AddSingleton<RelayHub>();
        var app = builder.Build();
        app.UseWebSockets();
        app.Map("/v1/relay", (HttpContext context, RelayHub relay) => relay.HandleAsync(context));
        return app;
    }
}
