/*
 * Shared JSON settings and a bounded response-body reader. ReadJsonAsync streams an HTTP response
 * into memory under a size cap and a timeout, then deserializes it with Options.
 */
using System.Text.Json;

namespace TorteTec.Windows;

internal static class ClientJson
{
    /// <summary>
    /// Property names are snake_case and matched case-sensitively, and any JSON property without a
    /// matching member makes deserialization throw.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 32
    };

    public static async Task<T> ReadJsonAsync<T>(
        HttpResponseMessage response,
        int maximumBytes,
        string tooLargeMessage,
        string emptyMessage,
        CancellationToken cancellationToken)
    {
        // A declared Content-Length over the cap fails before any body is read, and bodies without
        // that header are still capped by the loop below.
        if (response.Content.Headers.ContentLength is { } length && length > maximumBytes)
            throw new InvalidOperationException(tooLargeMessage);
        using var bodyTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The 15-second limit covers opening the stream and every read and write, and it stays
        // linked to the caller's token.
        bodyTimeout.CancelAfter(TimeSpan.FromSeconds(15));
        await using var source = await response.Content.ReadAsStreamAsync(bodyTimeout.Token).ConfigureAwait(false);
        using var bounded = new MemoryStream(Math.Min(maximumBytes, 16 * 1024));
        var buffer = new byte[8 * 1024];
        while (true)
        {
            var count = await source.ReadAsync(buffer.AsMemory(), bodyTimeout.Token).ConfigureAwait(false);
            if (count == 0) break;
            // The check runs before writing, so the buffer never holds more than maximumBytes. For
            // example, with a 4096 cap and 4000 bytes held, a 200-byte read gives 4200 and throws.
            if (bounded.Length + count > maximumBytes)
                throw new InvalidOperationException(tooLargeMessage);
            await bounded.WriteAsync(buffer.AsMemory(0, count), bodyTimeout.Token).ConfigureAwait(false);
        }
        if (bounded.Length == 0) throw new InvalidOperationException(emptyMessage);
        // GetBuffer exposes the backing array without copying, so only the first Length bytes are
        // parsed. A JSON literal null deserializes to null and is reported with emptyMessage.
        return JsonSerializer.Deserialize<T>(bounded.GetBuffer().AsSpan(0, checked((int)bounded.Length)), Options) ??
               throw new InvalidOperationException(emptyMessage);
    }
}
