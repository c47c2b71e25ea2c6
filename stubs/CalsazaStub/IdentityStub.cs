/*
 * Stand-in for the Calsaza ID device sign-in service: a plain stand-in identity, not a real
 * account system. A start request gets a device code and a user code; the verification page on
 * the stub's https address confirms the user code (or, with &deny=1, denies it), and the next token
 * poll then answers with an access token for the stand-in account, or access_denied. The access
 * tokens it issues are the ones the broker stand-in accepts for the address book and verified
 * requests.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace CalsazaStub;

internal sealed record Account(string Subject, string Name);

internal sealed class IdentityStub
{
    private const int Lifetime = 600;
    private static readonly Account StandInAccount = new("stub-account-1", "Calsaza Stub Account");
    private readonly ConcurrentDictionary<string, Login> _logins = new();
    private readonly ConcurrentDictionary<string, Account> _accessTokens = new();

    public Account? Account(string? accessToken) =>
        accessToken is not null && _accessTokens.TryGetValue(accessToken, out var account) ? account : null;

    public static void Map(WebApplication app)
    {
        app.MapPost("/v1/auth/device/start", (StartRequest body, IdentityStub identity, IServer server) =>
        {
            var https = server.Features.Get<IServerAddressesFeature>()!.Addresses
                .First(address => address.StartsWith("https://", StringComparison.Ordinal));
            var userCode = string.Concat(Enumerable.Range(0, 8).Select(_ => (char)('A' + RandomNumberGenerator.GetInt32(26))));
            userCode = userCode[..4] + "-" + userCode[4..];
            var login = new Login(BrokerStub.NewToken(), userCode, body.Locale, DateTimeOffset.UtcNow.AddSeconds(Lifetime));
            identity._logins[login.DeviceCode] = login;
            var page = https.TrimEnd('/') + "/device";
            return Results.Json(new StartResponse(login.DeviceCode, userCode, page, $"{page}?user_code={userCode}", Lifetime, 1));
        });
        app.MapPost("/v1/auth/device/token", (TokenRequest body, IdentityStub identity) =>
        {
            if (!identity._logins.TryGetValue(body.DeviceCode, out var login))
            {
                return BrokerStub.Error(400, "invalid_grant");
            }

            if (login.ExpiresAt <= DateTimeOffset.UtcNow)
            {
                return BrokerStub.Error(400, "expired_token");
            }

            if (login.Decision is null)
            {
                return BrokerStub.Error(400, "authorization_pending");
            }

            identity._logins.TryRemove(login.DeviceCode, out _);
            if (login.Decision == false)
            {
                return BrokerStub.Error(400, "access_denied");
            }

            var accessToken = BrokerStub.NewToken();
            identity._accessTokens[accessToken] = StandInAccount;
            return Results.Json(new TokenResponse(
                accessToken,
                "Bearer",
                3600,
                new IdentityResponse(StandInAccount.Subject, StandInAccount.Name, "stub", login.Locale)));
        });
        // The page a person would open in the browser: it confirms the code, or denies it.
        app.MapGet("/device", (HttpContext context, string? user_code, string? deny, IdentityStub identity) =>
        {
            if (!context.Request.IsHttps)
            {
                return Results.NotFound();
            }

            var login = identity._logins.Values.FirstOrDefault(candidate => candidate.UserCode == user_code);
            if (login is null)
            {
                return Results.Content("Unknown or expired code.\n", statusCode: 404);
            }

            // The first answer on the page stands.
            login.Decision ??= deny != "1";
            return Results.Content(login.Decision == true ? $"Code {login.UserCode} confirmed.\n" : $"Code {login.UserCode} denied.\n");
        });
    }

    private sealed class Login(string deviceCode, string userCode, string locale, DateTimeOffset expiresAt)
    {
        public string DeviceCode { get; } = deviceCode;
        public string UserCode { get; } = userCode;
        public string Locale { get; } = locale;
        public DateTimeOffset ExpiresAt { get; } = expiresAt;
        public bool? Decision { get; set; }
    }

    internal sealed record StartRequest(string DeviceName, string Locale);
    internal sealed record StartResponse(string DeviceCode, string UserCode, string VerificationUri, string VerificationUriComplete, int ExpiresIn, int Interval);
    internal sealed record TokenRequest(string DeviceCode);
    internal sealed record TokenResponse(string AccessToken, string TokenType, int ExpiresIn, IdentityResponse Identity);
    internal sealed record IdentityResponse(string Sub, string Name, string PreferredUsername, string Locale);
}
