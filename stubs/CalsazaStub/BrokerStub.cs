/*
 * Stand-in for the TorteTec connection broker, with real state in memory: hosts registered with
 * their public keys under 9-digit codes, connection requests that expire, accept and reject by the
 * owning host only, relay tickets issued on accept for the relay to check, and the address book of
 * each signed-in account. Device calls must carry a device bearer token and the three
 * X-Calsaza-Device-* proof headers; the stand-in can't check the signature or the token, because
 * device activation is not part of this code.
 */
using System.Buffers.Text;
using System.Security.Cryptography;

namespace CalsazaStub;

/// <summary>
/// Keeps every host, request and address book in dictionaries guarded by one lock, with
/// registration, polling, accept and reject all checking the presence token against the owning
/// host. A request's expiry is checked only when it is read: Poll hides requests past their expiry,
/// accept and reject refuse them, and State marks them Expired when the viewer polls. Accept also
/// needs a 64-character lowercase hex pairing id before it issues a ticket for each role to the
/// relay. A request from a signed-in viewer adds or updates that account's address-book entry, each
/// change taking the next version number.
/// </summary>
internal sealed class BrokerStub(RelayHub relay)
{
    public const int Pending = 0;
    public const int Accepted = 1;
    public const int Rejected = 2;
    public const int Expired = 3;
    private const int PollInterval = 1;
    private const int RequestLifetime = 120;
    private readonly object _gate = new();
    private readonly Dictionary<string, RegisteredHost> _hostsByPresence = new();
    private readonly Dictionary<string, RegisteredHost> _hostsByCode = new();
    private readonly Dictionary<string, Connection> _connections = new();
    private readonly Dictionary<string, List<AddressBookEntry>> _addressBooks = new();

    public static void Map(WebApplication app)
    {
        app.MapPost("/v1/hosts/register", (HttpContext context, RegisterRequest body, BrokerStub broker) =>
            Device(context, identity => Results.Json(broker.Register(body.DeviceName, body.HostPublicKey, identity))));
        app.MapPost("/v1/hosts/poll", (HttpContext context, PresenceRequest body, BrokerStub broker) =>
            Device(context, _ => broker.Poll(body.PresenceToken) is { } requests
                ? Results.Json(new PollResponse(requests))
                : Error(404, "presence_not_found")));
        app.MapPost("/v1/hosts/unregister", (HttpContext context, PresenceRequest body, BrokerStub broker) =>
            Device(context, _ => broker.Unregister(body.PresenceToken) ? Results.Ok() : Error(404, "presence_not_found")));
        app.MapPost("/v1/connections", (HttpContext context, ConnectionRequest body, BrokerStub broker) =>
            Device(context, identity => broker.Create(body, Bearer(context)!, identity)));
        app.MapPost("/v1/connections/{id}/accept", (HttpContext context, string id, AcceptRequest body, BrokerStub broker) =>
            Device(context, _ => broker.Accept(id, body.PresenceToken, body.PairingId) is { } ticket
                ? Results.Json(new AcceptResponse(ticket, RequestLifetime))
                : Error(404, "request_not_found")));
        app.MapPost("/v1/connections/{id}/reject", (HttpContext context, string id, PresenceRequest body, BrokerStub broker) =>
            Device(context, _ => broker.Reject(id, body.PresenceToken) ? Results.Ok() : Error(404, "request_not_found")));
        app.MapGet("/v1/connections/{id}", (HttpContext context, string id, BrokerStub broker) =>
            Device(context, _ => broker.State(id, Bearer(context)!) is { } state
                ? Results.Json(state)
                : Error(404, "request_not_found")));
        app.MapGet("/v1/address-book", (HttpContext context, BrokerStub broker, IdentityStub identity) =>
            identity.Account(Bearer(context)) is { } account
                ? Results.Json(broker.AddressBookOf(account.Subject))
                : Error(401, "unauthorized"));
    }

    /// <summary>
    /// Registers a host; the simulated remote computer passes its fixed code, a real host gets a
    /// fresh one.
    /// </summary>
    public Registration Register(string deviceName, string publicKey, Account? account, string? fixedCode = null)
    {
        lock (_gate)
        {
            var code = fixedCode;
            while (code is null || _hostsByCode.ContainsKey(code))
            {
                code = RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString();
            }

            var host = new RegisteredHost(NewToken(), code, deviceName, publicKey, account);
            _hostsByPresence[host.PresenceToken] = host;
            _hostsByCode[code] = host;
            return new Registration(host.PresenceToken, code, 3600, PollInterval);
        }
    }

    public PendingRequest[]? Poll(string presenceToken)
    {
        lock (_gate)
        {
            if (!_hostsByPresence.TryGetValue(presenceToken, out var host))
            {
                return null;
            }

            var now = DateTimeOffset.UtcNow;
            return _connections.Values
                .Where(connection => connection.Host == host && connection.Status == Pending && connection.ExpiresAt > now)
                .Select(connection => new PendingRequest(
                    connection.RequestId,
                    connection.ViewerPublicKey,
                    connection.Viewer?.Name ?? "Guest",
                    connection.Viewer is null ? "guest" : "calsaza",
                    connection.Reason,
                    connection.RequestedPermissions,
                    (int)(connection.ExpiresAt - now).TotalSeconds))
                .ToArray();
        }
    }

    public string? Accept(string requestId, string presenceToken, string pairingId)
    {
        lock (_gate)
        {
            if (OwnedPending(requestId, presenceToken) is not { } connection ||
                pairingId.Length != 64 || !pairingId.All(char.IsAsciiHexDigitLower))
            {
                return null;
            }

            var hostTicket = NewToken();
            connection.ViewerTicket = NewToken();
            relay.IssueTicket(hostTicket, pairingId, "host");
            relay.IssueTicket(connection.ViewerTicket, pairingId, "viewer");
            connection.PairingId = pairingId;
            connection.Status = Accepted;
            return hostTicket;
        }
    }

    public bool Reject(string requestId, string presenceToken)
    {
        lock (_gate)
        {
            if (OwnedPending(requestId, presenceToken) is not { } connection)
            {
                return false;
            }

            connection.Status = Rejected;
            return true;
        }
    }

    private bool Unregister(string presenceToken)
    {
        lock (_gate)
        {
            return _hostsByPresence.Remove(presenceToken, out var host) && _hostsByCode.Remove(host.DeviceCode);
        }
    }

    private IResult Create(ConnectionRequest body, string viewerToken, Account? viewer)
    {
        lock (_gate)
        {
            var deviceCode = new string(body.DeviceCode.Where(char.IsAsciiDigit).ToArray());
            if (!_hostsByCode.TryGetValue(deviceCode, out var host))
            {
                return Error(404, "host_not_found");
            }

            var connection = new Connection(
                Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(16)),
                host,
                viewerToken,
                viewer,
                body.ViewerPublicKey,
                body.Reason,
                body.RequestedPermissions,
                DateTimeOffset.UtcNow.AddSeconds(RequestLifetime));
            _connections[connection.RequestId] = connection;
            if (viewer is not null)
            {
                RecordVerifiedConnection(viewer.Subject, host);
            }

            return Results.Json(new ConnectionCreated(
                connection.RequestId,
                host.PublicKey,
                host.DeviceName,
                host.Account is null ? "guest" : "calsaza",
                RequestLifetime,
                PollInterval));
        }
    }

    private ConnectionState? State(string requestId, string viewerToken)
    {
        lock (_gate)
        {
            if (!_connections.TryGetValue(requestId, out var connection) || connection.ViewerToken != viewerToken)
            {
                return null;
            }

            if (connection.Status == Pending && connection.ExpiresAt <= DateTimeOffset.UtcNow)
            {
                connection.Status = Expired;
            }

            return new ConnectionState(connection.Status, connection.PairingId, connection.ViewerTicket, PollInterval);
        }
    }

    private AddressBook AddressBookOf(string subject)
    {
        lock (_gate)
        {
            var entries = _addressBooks.GetValueOrDefault(subject) ?? [];
            return new AddressBook(entries.Count == 0 ? 0 : entries.Max(entry => entry.Version), [.. entries]);
        }
    }

    private void RecordVerifiedConnection(string subject, RegisteredHost host)
    {
        var entries = _addressBooks.TryGetValue(subject, out var found) ? found : _addressBooks[subject] = [];
        var version = entries.Count == 0 ? 1 : entries.Max(entry => entry.Version) + 1;
        var now = DateTimeOffset.UtcNow;
        var index = entries.FindIndex(entry => entry.PublicDeviceId == host.DeviceCode);
        if (index < 0)
        {
            entries.Add(new AddressBookEntry(NewToken(), host.DeviceCode, host.DeviceName, "host", now, now, version));
        }
        else
        {
            entries[index] = entries[index] with { Alias = host.DeviceName, LastConnectedAtUtc = now, Version = version };
        }
    }

    private Connection? OwnedPending(string requestId, string presenceToken) =>
        _connections.TryGetValue(requestId, out var connection) &&
        connection.Host.PresenceToken == presenceToken &&
        connection.Status == Pending &&
        connection.ExpiresAt > DateTimeOffset.UtcNow
            ? connection
            : null;

    /// <summary>
    /// Checks what a device call must carry, then runs the route with the signed-in account named
    /// by X-Calsaza-Account, if any; an unknown account token is refused.
    /// </summary>
    private static IResult Device(HttpContext context, Func<Account?, IResult> route)
    {
        var headers = context.Request.Headers;
        if (Bearer(context) is null ||
            string.IsNullOrEmpty(headers["X-Calsaza-Device-Time"]) ||
            string.IsNullOrEmpty(headers["X-Calsaza-Device-Nonce"]) ||
            string.IsNullOrEmpty(headers["X-Calsaza-Device-Signature"]))
        {
            return Error(401, "unauthorized");
        }

        var accountToken = headers["X-Calsaza-Account"].ToString();
        var identity = context.RequestServices.GetRequiredService<IdentityStub>();
        var account = accountToken.Length == 0 ? null : identity.Account(accountToken);
        return accountToken.Length > 0 && account is null ? Error(401, "invalid_account") : route(account);
    }

    private static string? Bearer(HttpContext context)
    {
        var value = context.Request.Headers.Authorization.ToString();
        return value.StartsWith("Bearer ", StringComparison.Ordinal) && value.Length > 7 ? value[7..] : null;
    }

    internal static IResult Error(int status, string error) => Results.Json(new ErrorBody(error), statusCode: status);

    internal static string NewToken() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));

    private sealed record RegisteredHost(string PresenceToken, string DeviceCode, string DeviceName, string PublicKey, Account? Account);

    private sealed class Connection(
        string requestId,
        RegisteredHost host,
        string viewerToken,
        Account? viewer,
        string viewerPublicKey,
        string reason,
        int requestedPermissions,
        DateTimeOffset expiresAt)
    {
        public string RequestId { get; } = requestId;
        public RegisteredHost Host { get; } = host;
        public string ViewerToken { get; } = viewerToken;
        public Account? Viewer { get; } = viewer;
        public string ViewerPublicKey { get; } = viewerPublicKey;
        public string Reason { get; } = reason;
        public int RequestedPermissions { get; } = requestedPermissions;
        public DateTimeOffset ExpiresAt { get; } = expiresAt;
        public int Status { get; set; } = Pending;
        public string? PairingId { get; set; }
        public string? ViewerTicket { get; set; }
    }

    internal sealed record RegisterRequest(string DeviceName, string HostPublicKey);
    internal sealed record PresenceRequest(string PresenceToken);
    internal sealed record AcceptRequest(string PresenceToken, string PairingId);
    internal sealed record ConnectionRequest(string DeviceCode, string ViewerPublicKey, string Reason, int RequestedPermissions);
    internal sealed record Registration(string PresenceToken, string DeviceCode, int ExpiresIn, int PollInterval);
    internal sealed record PendingRequest(string RequestId, string ViewerPublicKey, string ViewerDisplayName, string ViewerIdentityKind, string Reason, int RequestedPermissions, int ExpiresIn);
    internal sealed record PollResponse(PendingRequest[] Requests);
    internal sealed record ConnectionCreated(string RequestId, string HostPublicKey, string HostDisplayName, string HostIdentityKind, int ExpiresIn, int PollInterval);
    internal sealed record AcceptResponse(string RelayTicket, int ExpiresIn);
    internal sealed record ConnectionState(int Status, string? PairingId, string? RelayTicket, int RetryAfter);
    internal sealed record AddressBookEntry(string EntryId, string PublicDeviceId, string Alias, string Role, DateTimeOffset FirstConnectedAtUtc, DateTimeOffset LastConnectedAtUtc, long Version);
    internal sealed record AddressBook(long Revision, AddressBookEntry[] Entries);
    internal sealed record ErrorBody(string Error);
}
