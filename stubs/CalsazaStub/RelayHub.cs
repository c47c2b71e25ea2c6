/*
 * Stand-in for the TorteTec relay. A WebSocket at /v1/relay names its pairing id and role in
 * headers; the relay pairs one host with one viewer of the same pairing id, forwards each whole
 * message to the other side unread, and closes one side when the other closes. A relay ticket,
 * when one is sent, must have been issued by the broker for that pairing id and role; a connection
 * without a ticket is paired by pairing id alone.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;

namespace CalsazaStub;

internal sealed class RelayHub
{
    private readonly object _gate = new();
    private readonly Dictionary<string, Rendezvous> _waiting = new();
    private readonly ConcurrentDictionary<string, (string PairingId, string Role)> _tickets = new();

    public void IssueTicket(string ticket, string pairingId, string role) => _tickets[ticket] = (pairingId, role);

    public async Task HandleAsync(HttpContext context)
    {
        var pairingId = context.Request.Headers["X-TorteTec-Pairing-Id"].ToString();
        var role = context.Request.Headers["X-TorteTec-Role"].ToString();
        var ticket = context.Request.Headers["X-TorteTec-Relay-Ticket"].ToString();
        if (!context.WebSockets.IsWebSocketRequest || pairingId.Length != 64 ||
            !pairingId.All(char.IsAsciiHexDigitLower) || role is not ("host" or "viewer"))
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        if (ticket.Length > 0 && (!_tickets.TryGetValue(ticket, out var issued) || issued != (pairingId, role)))
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }

        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        Rendezvous rendezvous;
        bool joined;
        lock (_gate)
        {
            if (!_waiting.TryGetValue(pairingId, out rendezvous!))
            {
                _waiting[pairingId] = rendezvous = new Rendezvous();
            }

            joined = rendezvous.Slot(role).TrySetResult(socket);
            if (rendezvous.Host.Task.IsCompleted && rendezvous.Viewer.Task.IsCompleted)
            {
                _waiting.Remove(pairingId);
            }
        }

        if (!joined)
        {
            await CloseQuietlyAsync(socket, WebSocketCloseStatus.PolicyViolation);
            return;
        }

        WebSocket other;
        try
        {
            other = await rendezvous.Slot(role == "host" ? "viewer" : "host").Task.WaitAsync(context.RequestAborted);
        }
        catch (OperationCanceledException)
        {
            lock (_gate)
            {
                _waiting.Remove(pairingId);
            }

            return;
        }

        await ForwardAsync(socket, other, context.RequestAborted);
    }

    private static async Task ForwardAsync(WebSocket from, WebSocket to, CancellationToken cancellationToken)
    {
        var buffer = new byte[64 * 1024];
        try
        {
            while (true)
            {
                var result = await from.ReceiveAsync(buffer, cancellationToken);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    break;
                }

                await to.SendAsync(buffer.AsMemory(0, result.Count), result.MessageType, result.EndOfMessage, cancellationToken);
            }
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException)
        {
        }

        await CloseQuietlyAsync(to, WebSocketCloseStatus.NormalClosure);
        await CloseQuietlyAsync(from, WebSocketCloseStatus.NormalClosure);
    }

    private static async Task CloseQuietlyAsync(WebSocket socket, WebSocketCloseStatus status)
    {
        try
        {
            if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                await socket.CloseOutputAsync(status, null, CancellationToken.None);
            }
        }
        catch (Exception exception) when (exception is WebSocketException or InvalidOperationException or ObjectDisposedException)
        {
        }
    }

    private sealed class Rendezvous
    {
        public TaskCompletionSource<WebSocket> Host { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public TaskCompletionSource<WebSocket> Viewer { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public TaskCompletionSource<WebSocket> Slot(string role) => role == "host" ? Host : Viewer;
    }
}
