/*
 * Wraps the broker's HTTP API for a host device, for a viewer starting a connection, and for the
 * signed-in account. Every public call except the address book goes through SendAsync, which sends
 * the device token, signs the method, path and exact body bytes, and adds the account token when
 * one is set. EnsureSuccessAsync turns any non-success status into a CalsazaBrokerException, and
 * ReadJsonAsync enforces the response size limit. The account token is the only mutable state and
 * may be swapped from another thread.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using TorteTec.Protocol;

namespace TorteTec.Windows;

internal sealed class CalsazaBrokerClient : IDisposable
{
    public const int Pending = 0;
    public const int Accepted = 1;
    public const int Rejected = 2;
    public const int Expired = 3;
    /// <summary>
    /// Caps every response body at 131072 bytes. Both the HttpClient buffer and each streamed JSON
    /// read use this limit.
    /// </summary>
    private const int MaximumResponseBytes = 128 * 1024;
    private readonly HttpClient _httpClient;
    private readonly Uri _baseUri;
    private readonly string _accessToken;
    private readonly LocalDeviceIdentity _deviceIdentity;
    /// <summary>
    /// Null means no account is connected. It is written and read through Volatile so a token set
    /// on one thread is seen by requests running on others.
    /// </summary>
    private string? _accountAccessToken;

    public CalsazaBrokerClient(Uri baseUri, string accessToken, LocalDeviceIdentity deviceIdentity)
    {
        _baseUri = ValidateBaseUri(baseUri);
        if (string.IsNullOrWhiteSpace(accessToken) || accessToken.Length > 4096)
        {
            throw new ArgumentException("Device access token is invalid.", nameof(accessToken));
        }

        _accessToken = accessToken;
        _deviceIdentity = deviceIdentity ?? throw new ArgumentNullException(nameof(deviceIdentity));
        // A 3xx response is not followed, so it reaches EnsureSuccessAsync as a failure. Cookies
        // and compressed bodies are not accepted, so the bytes counted against the limit are the
        // bytes sent.
        _httpClient = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            AutomaticDecompression = DecompressionMethods.None
        })
        {
            // When this timeout passes, HttpClient cancels the request and throws
            // TaskCanceledException rather than CalsazaBrokerException.
            Timeout = TimeSpan.FromSeconds(15),
            MaxResponseContentBufferSize = MaximumResponseBytes
        };
    }

    public Task<HostPresenceRegistration> RegisterHostAsync(
        string deviceName,
        string hostPublicKey,
        CancellationToken cancellationToken) =>
        PostAsync<HostRegisterRequest, HostPresenceRegistration>(
            "/v1/hosts/register",
            new HostRegisterRequest(deviceName, hostPublicKey),
            cancellationToken);

    public async Task<IReadOnlyList<HostConnectionRequest>> PollHostAsync(
        string presenceToken,
        CancellationToken cancellationToken)
    {
        // The presence token comes from the registration result and identifies this host's
        // registration on every later poll, accept, reject and unregister.
        var response = await PostAsync<HostPollRequest, HostPollResponse>(
            "/v1/hosts/poll",
            new HostPollRequest(presenceToken),
            cancellationToken).ConfigureAwait(false);
        return response.Requests;
    }

    public async Task UnregisterHostAsync(string presenceToken, CancellationToken cancellationToken)
    {
        // No response body is read here. Only the status is checked, and the response is disposed
        // by the using.
        using var response = await SendAsync(
            HttpMethod.Post,
            "/v1/hosts/unregister",
            new HostPollRequest(presenceToken),
            cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    public Task<BrokerConnectionCreated> CreateConnectionAsync(
        string deviceCode,
        string viewerPublicKey,
        string reason,
        int requestedPermissions,
        CancellationToken cancellationToken) =>
        PostAsync<ConnectionCreateRequest, BrokerConnectionCreated>(
            "/v1/connections",
            new ConnectionCreateRequest(deviceCode, viewerPublicKey, reason, requestedPermissions),
            cancellationToken);

    public Task<BrokerHostAcceptance> AcceptAsync(
        string requestId,
        string presenceToken,
        string pairingId,
        CancellationToken cancellationToken) =>
        PostAsync<ConnectionAcceptRequest, BrokerHostAcceptance>(
            $"/v1/connections/{Uri.EscapeDataString(requestId)}/accept",
            new ConnectionAcceptRequest(presenceToken, pairingId),
            cancellationToken);

    public async Task RejectAsync(
        string requestId,
        string presenceToken,
        CancellationToken cancellationToken)
    {
        using var response = await SendAsync(
            HttpMethod.Post,
            $"/v1/connections/{Uri.EscapeDataString(requestId)}/reject",
            new ConnectionPresenceRequest(presenceToken),
            cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<BrokerConnectionState> GetConnectionAsync(
        string requestId,
        CancellationToken cancellationToken)
    {
        // The null body makes SendAsync send no content and sign an empty payload.
        using var response = await SendAsync<object?>(
            HttpMethod.Get,
            $"/v1/connections/{Uri.EscapeDataString(requestId)}",
            null,
            cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        return await ReadJsonAsync<BrokerConnectionState>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Passing null disconnects the account. An empty, whitespace-only or over-4096-character token
    /// is rejected and leaves the previous token in place.
    /// </summary>
    public void SetAccountToken(string? accessToken)
    {
        if ((accessToken is not null && accessToken.Length > 4096) ||
            (accessToken is not null && string.IsNullOrWhiteSpace(accessToken)))
        {
            throw new ArgumentException("Calsaza ID access token is invalid.", nameof(accessToken));
        }

        Volatile.Write(ref _accountAccessToken, accessToken);
    }

    public async Task<AddressBookSnapshot> GetAddressBookAsync(CancellationToken cancellationToken)
    {
        // The token is read once into a local variable, so a concurrent SetAccountToken cannot
        // change it between this check and its use.
        var accountToken = Volatile.Read(ref _accountAccessToken);
        if (string.IsNullOrWhiteSpace(accountToken))
        {
            throw new InvalidOperationException("Calsaza ID is not connected.");
        }
        // The account token is the bearer credential for this call. Unlike the calls built by
        // SendAsync, it carries no device token and no device signature headers.
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUri, "/v1/address-book"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accountToken);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // ResponseHeadersRead leaves the body unbuffered, so the size check in ReadJsonAsync is
        // what bounds this read.
        using var response = await _httpClient
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        return await ReadJsonAsync<AddressBookSnapshot>(response, cancellationToken).ConfigureAwait(false);
    }

    private async Task<TResponse> PostAsync<TRequest, TResponse>(
        string path,
        TRequest body,
        CancellationToken cancellationToken)
    {
        using var response = await SendAsync(HttpMethod.Post, path, body, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        return await ReadJsonAsync<TResponse>(response, cancellationToken).ConfigureAwait(false);
    }

    private async Task<HttpResponseMessage> SendAsync<TRequest>(
        HttpMethod method,
        string path,
        TRequest body,
        CancellationToken cancellationToken)
    {
        // The path is joined to a base that ends in "/" and has no path of its own, so a
        // leading-slash route resolves directly under the host.
        var request = new HttpRequestMessage(method, new Uri(_baseUri, path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        byte[] payload;
        if (body is not null)
        {
            // The body is serialized exactly once. The same byte array is sent and signed, so the
            // signature always matches the bytes on the wire.
            payload = JsonSerializer.SerializeToUtf8Bytes(body, ClientJson.Options);
            request.Content = new ByteArrayContent(payload);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json")
            {
                CharSet = "utf-8"
            };
        }
        else
        {
            payload = [];
        }

        // The signature covers the relative path, not the full URI, plus the method and payload.
        // Changing a route string therefore changes what is signed.
        var (timestamp, nonce, signature) = DeviceRequestProof.Sign(_deviceIdentity, method, path, payload);
        request.Headers.TryAddWithoutValidation("X-Calsaza-Device-Time", timestamp);
        request.Headers.TryAddWithoutValidation("X-Calsaza-Device-Nonce", nonce);
        request.Headers.TryAddWithoutValidation("X-Calsaza-Device-Signature", signature);
        // When an account is connected, device calls also carry the account token in its own
        // header, alongside the device bearer token.
        var accountToken = Volatile.Read(ref _accountAccessToken);
        if (!string.IsNullOrWhiteSpace(accountToken))
        {
            request.Headers.TryAddWithoutValidation("X-Calsaza-Account", accountToken);
        }
        try
        {
            return await _httpClient
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            // The request is disposed once headers arrive. The returned response belongs to the
            // caller, and every caller disposes it with using.
            request.Dispose();
        }
    }

    private static async Task EnsureSuccessAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // The caller's body must be JSON with an Error field. An empty, oversized, malformed or
        // cancelled read falls back to "invalid_response", so the status code is still reported.
        string error;
        try
        {
            error = (await ReadJsonAsync<ErrorResponse>(response, cancellationToken).ConfigureAwait(false)).Error;
        }
        catch
        {
            error = "invalid_response";
        }
        throw new CalsazaBrokerException(error, response.StatusCode);
    }

    private static async Task<T> ReadJsonAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // The two messages are the ones raised when the body exceeds MaximumResponseBytes or has
        // no content.
        return await ClientJson
            .ReadJsonAsync<T>(
                response,
                MaximumResponseBytes,
                "Broker response is too large.",
                "Broker response is empty.",
                cancellationToken)
            .ConfigureAwait(false);
    }

    private static Uri ValidateBaseUri(Uri value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Plain HTTP is allowed only for a loopback host. Any other scheme, or any user info,
        // query or fragment, is rejected with the same message.
        var loopbackHttp = value.Scheme == Uri.UriSchemeHttp && value.IsLoopback;
        if ((value.Scheme != Uri.UriSchemeHttps && !loopbackHttp) ||
            !string.IsNullOrEmpty(value.UserInfo) ||
            !string.IsNullOrEmpty(value.Query) ||
            !string.IsNullOrEmpty(value.Fragment))
        {
            throw new ArgumentException("Broker service must use HTTPS.", nameof(value));
        }

        // Only scheme, host and port are kept, plus a trailing slash. A base given with a path
        // such as "/api" loses that path, so every route starts at the server root.
        return new Uri(value.GetLeftPart(UriPartial.Authority).TrimEnd('/') + "/", UriKind.Absolute);
    }

    /// <summary>
    /// Disposing the HttpClient also disposes the handler created in the constructor. After that,
    /// every call fails.
    /// </summary>
    public void Dispose() => _httpClient.Dispose();

    private sealed record HostRegisterRequest(string DeviceName, string HostPublicKey);
    private sealed record HostPollRequest(string PresenceToken);
    /// <summary>
    /// The server's poll reply is bound to this record. Its Requests array is what PollHostAsync
    /// returns.
    /// </summary>
    private sealed record HostPollResponse(HostConnectionRequest[] Requests);
    private sealed record ConnectionCreateRequest(
        string DeviceCode,
        string ViewerPublicKey,
        string Reason,
        int RequestedPermissions);
    private sealed record ConnectionAcceptRequest(string PresenceToken, string PairingId);
    private sealed record ConnectionPresenceRequest(string PresenceToken);
    private sealed record ErrorResponse(string Error);
}

/// <summary>
/// Carries the error code from the broker's JSON body, or "invalid_response", together with the
/// HTTP status that caused it.
/// </summary>
internal sealed class CalsazaBrokerException : Exception
{
    public CalsazaBrokerException(string error, System.Net.HttpStatusCode statusCode)
        : base($"Broker request failed with {error} (HTTP {(int)statusCode}).")
    {
        Error = error;
        StatusCode = statusCode;
    }

    public string Error { get; }
    public System.Net.HttpStatusCode StatusCode { get; }
}
