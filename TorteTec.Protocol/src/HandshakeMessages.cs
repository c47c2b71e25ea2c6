/*
 * JSON shapes for the handshake: a hello carrying protocol, role, public key and nonce, and a
 * confirmation carrying role and transcript, both with snake_case property names.
 */
using System.Text.Json.Serialization;

namespace TorteTec.Protocol;

public sealed record HandshakeHello(
    [property: JsonPropertyName("protocol")] string Protocol,
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("public_key")] string PublicKey,
    [property: JsonPropertyName("nonce")] string Nonce);

public sealed record KeyConfirmation(
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("transcript")] string Transcript);
