/*
 * JSON for session messages: snake_case names matched case-sensitively, unknown members refused,
 * as the Windows client's ClientJson does. Deserialize turns invalid JSON and a null literal into
 * ProtocolException, so a peer's bad message ends the session the same way any other broken rule
 * does.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorteTec.Protocol;

public static class ProtocolJson
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 32
    };

    public static byte[] Serialize<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, Options);

    public static T Deserialize<T>(ReadOnlySpan<byte> utf8Json)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(utf8Json, Options) ??
                   throw new ProtocolException("Peer message is empty.");
        }
        catch (JsonException exception)
        {
            throw new ProtocolException("Peer message is not valid JSON.", exception);
        }
    }
}
