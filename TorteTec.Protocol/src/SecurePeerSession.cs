/*
 * One end of an end-to-end encrypted session carried over a WebSocket relay. EstablishAsync
 * connects with the pairing id, role and optional relay ticket as headers, swaps a HandshakeHello
 * carrying a fresh P-256 key and nonce with the peer, hashes both hellos (host first) into the
 * transcript, and derives the session keys from the pairing secret, the ECDH shared secret and
 * that transcript. Each side then proves it holds the same keys with an encrypted KeyConfirmation,
 * so a different pairing code fails right there. Afterwards every message is one binary WebSocket
 * message holding one SecureChannel frame; sends share one gate so sequence numbers leave in
 * order.
 */
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;

namespace TorteTec.Protocol;

public sealed class SecurePeerSession : IAsyncDisposable
{
    private const string ProtocolName = "tortetec/1";
    private const int MaximumHelloBytes = 4096;
    /// <summary>
    /// The largest frame SecureChannel accepts: header, 8 MiB of ciphertext and the tag.
    /// </summary>
    private const int MaximumFrameBytes = 20 + 8388608 + 16;
    private readonly ClientWebSocket _socket;
    private readonly SecureChannel _channel;
    private readonly SemaphoreSlim _sendGate = new(1, 1);

    private SecurePeerSession(ClientWebSocket socket, SecureChannel channel)
    {
        _socket = socket;
        _channel = channel;
    }

    public static async Task<SecurePeerSession> EstablishAsync(
        Uri relayUri,
        PeerRole role,
        PairingCode pairingCode,
        CancellationToken cancellationToken,
        string? relayTicket = null)
    {
        var localRole = RoleName(role);
        var peerRole = RoleName(role == PeerRole.Host ? PeerRole.Viewer : PeerRole.Host);
        var socket = new ClientWebSocket();
        socket.Options.SetRequestHeader("X-TorteTec-Pairing-Id", pairingCode.PairingId);
        socket.Options.SetRequestHeader("X-TorteTec-Role", localRole);
        if (relayTicket is not null)
        {
            socket.Options.SetRequestHeader("X-TorteTec-Relay-Ticket", relayTicket);
        }

        SecureChannel channel;
        byte[] transcript;
        try
        {
            await socket.ConnectAsync(relayUri, cancellationToken).ConfigureAwait(false);
            using var keyAgreement = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
            var localHello = ProtocolJson.Serialize(new HandshakeHello(
                ProtocolName,
                localRole,
                Convert.ToBase64String(keyAgreement.ExportSubjectPublicKeyInfo()),
                Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))));
            await socket.SendAsync(localHello, WebSocketMessageType.Text, true, cancellationToken).ConfigureAwait(false);
            var remoteHello = await ReceiveMessageAsync(socket, WebSocketMessageType.Text, MaximumHelloBytes, cancellationToken)
                .ConfigureAwait(false);
            var hello = ProtocolJson.Deserialize<HandshakeHello>(remoteHello);
            Span<byte> nonce = stackalloc byte[48];
            if (hello.Protocol != ProtocolName || hello.Role != peerRole ||
                !Convert.TryFromBase64String(hello.Nonce ?? string.Empty, nonce, out var nonceLength) || nonceLength != 32)
            {
                throw new ProtocolException("Peer handshake is invalid.");
            }

            ECDiffieHellman remoteKey;
            try
            {
                // The broker key check also refuses anything that is not a bare P-256 key.
                BrokerKeyAgreement.NormalizePublicKey(hello.PublicKey ?? string.Empty, out remoteKey);
            }
            catch (FormatException exception)
            {
                throw new ProtocolException("Peer handshake key is invalid.", exception);
            }

            using (remoteKey)
            {
                // The host's hello always comes first, so both sides hash the same bytes.
                transcript = role == PeerRole.Host
                    ? SHA256.HashData([.. localHello, .. remoteHello])
                    : SHA256.HashData([.. remoteHello, .. localHello]);
                var sharedSecret = keyAgreement.DeriveKeyMaterial(remoteKey.PublicKey);
                try
                {
                    using var keys = DerivedSessionKeys.Create(role, pairingCode.Secret, sharedSecret, transcript);
                    channel = keys.CreateChannel();
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(sharedSecret);
                }
            }
        }
        catch
        {
            socket.Dispose();
            throw;
        }

        var session = new SecurePeerSession(socket, channel);
        try
        {
            var expected = Convert.ToBase64String(transcript);
            await session.SendJsonAsync(
                SecureMessageType.KeyConfirmation,
                new KeyConfirmation(localRole, expected),
                cancellationToken).ConfigureAwait(false);
            // Keys from another pairing code fail inside SecureChannel.Decrypt here.
            using var message = await session.ReceiveAsync(cancellationToken).ConfigureAwait(false);
            var confirmation = message.MessageType == SecureMessageType.KeyConfirmation
                ? ProtocolJson.Deserialize<KeyConfirmation>(message.Payload)
                : throw new ProtocolException("Peer did not confirm the session keys.");
            if (confirmation.Role != peerRole || confirmation.Transcript != expected)
            {
                throw new ProtocolException("Peer key confirmation does not match.");
            }

            return session;
        }
        catch
        {
            await session.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    public async Task SendAsync(SecureMessageType messageType, ReadOnlyMemory<byte> payload, CancellationToken cancellationToken)
    {
        await _sendGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var frame = _channel.Encrypt(messageType, payload.Span);
            await _socket.SendAsync(frame, WebSocketMessageType.Binary, true, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _sendGate.Release();
        }
    }

    public async Task SendJsonAsync<T>(SecureMessageType messageType, T value, CancellationToken cancellationToken)
    {
        var payload = ProtocolJson.Serialize(value);
        try
        {
            await SendAsync(messageType, payload, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    public async Task<DecryptedMessage> ReceiveAsync(CancellationToken cancellationToken)
    {
        var frame = await ReceiveMessageAsync(_socket, WebSocketMessageType.Binary, MaximumFrameBytes, cancellationToken)
            .ConfigureAwait(false);
        return _channel.Decrypt(frame);
    }

    /// <summary>
    /// Sends EndSession with the reason and closes the socket. It runs from cleanup code, so a
    /// socket the peer or relay already closed, or a cancelled token, ends it without an error.
    /// </summary>
    public async Task EndAsync(string reason, CancellationToken cancellationToken)
    {
        try
        {
            if (_socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                await SendAsync(SecureMessageType.EndSession, Encoding.UTF8.GetBytes(reason), cancellationToken).ConfigureAwait(false);
                await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException or ObjectDisposedException)
        {
        }
    }

    public ValueTask DisposeAsync()
    {
        _socket.Dispose();
        _channel.Dispose();
        return ValueTask.CompletedTask;
    }

    private static string RoleName(PeerRole role) => role == PeerRole.Host ? "host" : "viewer";

    /// <summary>
    /// Reads one whole message of the expected type, refusing it once it grows past the bound. A
    /// close from the other side ends the read with WebSocketException.
    /// </summary>
    private static async Task<byte[]> ReceiveMessageAsync(
        WebSocket socket,
        WebSocketMessageType expectedType,
        int maximumBytes,
        CancellationToken cancellationToken)
    {
        using var message = new MemoryStream();
        var buffer = new byte[64 * 1024];
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                throw new WebSocketException(WebSocketError.ConnectionClosedPrematurely, "The peer closed the session.");
            }

            if (result.MessageType != expectedType || message.Length + result.Count > maximumBytes)
            {
                throw new ProtocolException("Peer message has an unexpected type or size.");
            }

            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage)
            {
                return message.ToArray();
            }
        }
    }
}
