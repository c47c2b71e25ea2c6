/*
 * Runs a device-code sign-in against an identity service over HTTP and turns the issued token into
 * a session. SignInAsync posts a start request and checks the returned codes and timings. It
 * passes the user code to the caller's prompt callback, opens the verification address in the
 * default browser, then polls the token endpoint until a token arrives, an error reply ends the
 * flow or the expiry passes. Every response body goes through one size-capped JSON reader, and
 * token fields are checked for length and Unicode category before a session is built. One
 * HttpClient, owned by the instance, serves every call until Dispose.
 */
using System.Net;
using System.Net.Http.Json;
using System.Globalization;
using System.Text.Json.Serialization;

namespace TorteTec.Windows;

internal sealed class CalsazaIdentityClient : IDisposable
{
    /// <summary>
    /// Both the HttpClient buffer and the JSON reader are capped at 131072 bytes, so an oversized
    /// body is refused at either layer.
    /// </summary>
    private const int MaximumResponseBytes = 128 * 1024;
    private readonly HttpClient _httpClient;
    private readonly Uri _baseUri;

    public CalsazaIdentityClient(Uri baseUri)
    {
        _baseUri = ValidateBaseUri(baseUri);
        // Redirects are not followed, so a 3xx reply reaches the status checks below as a
        // non-success. Cookies and automatic decompression are off.
        _httpClient = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            AutomaticDecompression = DecompressionMethods.None
        })
        {
            // Each request, including each poll, has its own 15-second limit, separate from the
            // sign-in deadline.
            Timeout = TimeSpan.FromSeconds(15),
            MaxResponseContentBufferSize = MaximumResponseBytes
        };
    }

    /// <summary>
    /// Every await uses ConfigureAwait(false), so the prompt callback and later status calls may
    /// run on a thread-pool thread rather than the caller's thread.
    /// </summary>
    public async Task<CalsazaIdentitySession> SignInAsync(
        Action<DeviceLoginPrompt> prompt,
        Action<string> status,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(prompt);
        ArgumentNullException.ThrowIfNull(status);
        status(I18n.T("Identity.CreatingRequest"));
        using HttpResponseMessage startResponse = await _httpClient.PostAsJsonAsync(
            new Uri(_baseUri, "/v1/auth/device/start"),
            new DeviceStartRequest(Environment.MachineName, I18n.Locale),
            ClientJson.Options,
            cancellationToken).ConfigureAwait(false);
        var start = await ReadSuccessAsync<DeviceStartResponse>(startResponse, cancellationToken)
            .ConfigureAwait(false);
        // The start reply is rejected unless the device code is exactly 43 ASCII letters, digits,
        // '-' or '_', the complete verification address is absolute HTTPS, the lifetime is 120 to
        // 1800 seconds, the interval is 1 to 10 seconds and a user code is present.
        if (!IsOpaqueCode(start.DeviceCode, 43)
            || !Uri.TryCreate(start.VerificationUriComplete, UriKind.Absolute, out Uri? verification)
            || verification.Scheme != Uri.UriSchemeHttps
            || start.ExpiresIn is < 120 or > 30 * 60
            || start.Interval is < 1 or > 10
            || string.IsNullOrWhiteSpace(start.UserCode))
        {
            throw new InvalidOperationException(I18n.T("Identity.InvalidServerResponse"));
        }
        // The prompt runs before the browser is launched, and an exception from it ends sign-in
        // without opening the page.
        prompt(new DeviceLoginPrompt(start.UserCode, verification, start.ExpiresIn));
        status(I18n.T("Identity.OpenBrowser"));
        System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo(verification.AbsoluteUri) { UseShellExecute = true })?.Dispose();
        // The deadline counts from after the browser launch, not from when the server issued the
        // code.
        DateTimeOffset deadline = DateTimeOffset.UtcNow.AddSeconds(start.ExpiresIn);
        TimeSpan interval = TimeSpan.FromSeconds(start.Interval);
        while (DateTimeOffset.UtcNow < deadline)
        {
            // The wait comes before each poll, so the first token request is made one interval
            // after launch. Cancelling during the wait throws instead of polling.
            await Task.Delay(interval, cancellationToken).ConfigureAwait(false);
            using HttpResponseMessage tokenResponse = await _httpClient.PostAsJsonAsync(
                new Uri(_baseUri, "/v1/auth/device/token"),
                new DeviceTokenRequest(start.DeviceCode),
                ClientJson.Options,
                cancellationToken).ConfigureAwait(false);
            if (tokenResponse.IsSuccessStatusCode)
            {
                var token = await ReadSuccessAsync<DeviceTokenResponse>(tokenResponse, cancellationToken)
                    .ConfigureAwait(false);
                ValidateToken(token);
                status(I18n.F("Identity.SignedIn", token.Identity.Name));
                return new CalsazaIdentitySession(
                    token.AccessToken,
                    token.Identity.Subject,
                    token.Identity.Name,
                    token.Identity.PreferredUsername,
                    token.Identity.Locale,
                    DateTimeOffset.UtcNow.AddSeconds(token.ExpiresIn));
            }
            // Any non-success poll reply is read as an error body, and its error string decides
            // whether polling continues.
            string error = await ReadErrorAsync(tokenResponse, cancellationToken).ConfigureAwait(false);
            switch (error)
            {
                case "authorization_pending":
                    continue;
                case "slow_down":
                    // The increase persists across polls: from a 5-second interval, two slow_down
                    // replies give 7 and then 9 seconds.
                    interval += TimeSpan.FromSeconds(2);
                    continue;
                case "access_denied":
                    throw new OperationCanceledException(I18n.T("Identity.Denied"), cancellationToken);
                case "expired_token":
                    throw new TimeoutException(I18n.T("Identity.CodeExpired"));
                default:
                    throw new InvalidOperationException(I18n.T("Identity.NotCompleted"));
            }
        }
        // Reached when the local deadline passes while the server still answers with a pending or
        // slow-down error.
        throw new TimeoutException(I18n.T("Identity.CodeExpiredCalsaza"));
    }

    /// <summary>
    /// Every check must pass. Preferred username and locale are optional and are checked only when
    /// present. Expiry must be 60 to 28800 seconds, and the access token at most 4096 characters.
    /// </summary>
    private static void ValidateToken(DeviceTokenResponse token)
    {
        if (!string.Equals(token.TokenType, "Bearer", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(token.AccessToken)
            || token.AccessToken.Length > 4096
            || token.ExpiresIn is < 60 or > 8 * 60 * 60
            || !SafeText(token.Identity.Subject, 1, 160)
            || !SafeText(token.Identity.Name, 1, 160)
            || token.Identity.PreferredUsername is not null && !SafeText(token.Identity.PreferredUsername, 1, 64)
            || token.Identity.Locale is not null && !SafeText(token.Identity.Locale, 1, 16))
        {
            throw new InvalidOperationException(I18n.T("Identity.InvalidToken"));
        }
    }

    private static async Task<T> ReadSuccessAsync<T>(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        // For the start reply this is the only status check: any error or redirect becomes an
        // HttpRequestException carrying the status code.
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(
                $"Remote identity service returned HTTP {(int)response.StatusCode}.",
                null,
                response.StatusCode);
        }
        return await ReadJsonAsync<T>(response, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<string> ReadErrorAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        // Only JSON and invalid-operation failures map to invalid_response, which falls to the
        // default case in the poll loop. Other exceptions propagate.
        try
        {
            var error = await ReadJsonAsync<ErrorResponse>(response, cancellationToken).ConfigureAwait(false);
            return error.Error;
        }
        catch (Exception exception) when (exception is System.Text.Json.JsonException or InvalidOperationException)
        {
            return "invalid_response";
        }
    }

    /// <summary>
    /// Both readers go through here, so every body is held to MaximumResponseBytes.
    /// </summary>
    private static async Task<T> ReadJsonAsync<T>(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        return await ClientJson.ReadJsonAsync<T>(
            response,
            MaximumResponseBytes,
            I18n.T("Validation.ServerTooLarge"),
            I18n.T("Validation.ServerEmpty"),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Accepts HTTPS, or plain HTTP only on a loopback host, and refuses user info, a query or a
    /// fragment.
    /// </summary>
    private static Uri ValidateBaseUri(Uri value)
    {
        ArgumentNullException.ThrowIfNull(value);
        bool loopbackHttp = value.Scheme == Uri.UriSchemeHttp && value.IsLoopback;
        if (value.Scheme != Uri.UriSchemeHttps && !loopbackHttp
            || !string.IsNullOrEmpty(value.UserInfo) || !string.IsNullOrEmpty(value.Query)
            || !string.IsNullOrEmpty(value.Fragment))
        {
            throw new ArgumentException(I18n.T("Validation.IdentityHttps"), nameof(value));
        }
        // Only the scheme, host and port are kept, plus a trailing slash, so any path in the given
        // address is dropped.
        return new Uri(value.GetLeftPart(UriPartial.Authority).TrimEnd('/') + "/", UriKind.Absolute);
    }

    private static bool IsOpaqueCode(string value, int expectedLength)
    {
        return value.Length == expectedLength && value.All(
            character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_');
    }

    /// <summary>
    /// Rejects lengths outside minimum to maximum, counted in UTF-16 units. It then rejects
    /// control, format, private-use, separator, unassigned or unpaired surrogate characters.
    /// </summary>
    private static bool SafeText(string value, int minimum, int maximum)
    {
        if (value.Length < minimum || value.Length > maximum)
        {
            return false;
        }
        for (int index = 0; index < value.Length; index++)
        {
            // This overload classifies a valid surrogate pair as one code point. A lone surrogate
            // reports Surrogate and is rejected.
            UnicodeCategory category = CharUnicodeInfo.GetUnicodeCategory(value, index);
            if (category is UnicodeCategory.Control or UnicodeCategory.Format
                or UnicodeCategory.PrivateUse or UnicodeCategory.Surrogate
                or UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator
                or UnicodeCategory.OtherNotAssigned)
            {
                return false;
            }
            // After a pair is classified, its low half is skipped; classified alone it would
            // report Surrogate.
            if (char.IsHighSurrogate(value[index])
                && index + 1 < value.Length
                && char.IsLowSurrogate(value[index + 1]))
            {
                index++;
            }
        }
        return true;
    }

    /// <summary>
    /// The handler passed to the HttpClient constructor is disposed along with the client.
    /// </summary>
    public void Dispose()
    {
        _httpClient.Dispose();
    }

    private sealed record DeviceStartRequest(string DeviceName, string Locale);

    private sealed record DeviceTokenRequest(string DeviceCode);

    private sealed record DeviceStartResponse(
        string DeviceCode,
        string UserCode,
        string VerificationUri,
        string VerificationUriComplete,
        int ExpiresIn,
        int Interval);

    private sealed record DeviceTokenResponse(
        string AccessToken,
        string TokenType,
        int ExpiresIn,
        IdentityResponse Identity);

    /// <summary>
    /// Subject and Name bind from JSON properties named sub and name, whatever naming policy the
    /// options set.
    /// </summary>
    private sealed record IdentityResponse(
        [property: JsonPropertyName("sub")] string Subject,
        [property: JsonPropertyName("name")] string Name,
        string? PreferredUsername,
        string? Locale);

    private sealed record ErrorResponse(string Error);
}
