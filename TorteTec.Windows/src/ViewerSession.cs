/*
 * Runs the viewer side of one remote session. RunAsync opens the encrypted channel, sends the
 * introduction and waits up to two minutes for a consent decision. On approval it receives screen
 * metadata and JPEG frames until expiry, host end or cancellation. Every message is size-checked
 * and validated before its callback runs. The transport, active flag and granted permissions live
 * under _stateGate. RunAsync sets them and SendInputAsync reads them, so input is sent only while
 * an approved session with keyboard and mouse control is running. The finally block clears that
 * state and ends the channel however the loop exits.
 */
using TorteTec.Protocol;

namespace TorteTec.Windows;

internal sealed class ViewerSession
{
    private readonly Uri _relayUri;
    private readonly PairingCode _pairingCode;
    private readonly string? _relayTicket;
    /// <summary>
    /// Guards _transport, _isActive and _permissions together so readers always see a consistent
    /// snapshot.
    /// </summary>
    private readonly object _stateGate = new();
    /// <summary>
    /// Allows one input send at a time so concurrent callers do not interleave writes on the
    /// transport.
    /// </summary>
    private readonly SemaphoreSlim _inputSendGate = new(1, 1);
    private SecurePeerSession? _transport;
    private bool _isActive;
    private SessionPermission _permissions;

    public ViewerSession(Uri relayUri, PairingCode pairingCode, string? relayTicket = null)
    {
        _relayUri = relayUri;
        _pairingCode = pairingCode;
        _relayTicket = relayTicket;
    }

    public bool IsActive { get { lock (_stateGate) return _isActive; } }
    public SessionPermission Permissions { get { lock (_stateGate) return _permissions; } }

    public async Task RunAsync(
        ViewerIntroduction introduction,
        Action<ConsentDecision> consentReceived,
        Action<ScreenInformation> screenInformation,
        Action<Bitmap> frameReceived,
        Action<string> status,
        CancellationToken cancellationToken)
    {
        status(I18n.T("Session.ViewerBuildingChannel"));
        await using var transport = await SecurePeerSession.EstablishAsync(
            _relayUri,
            PeerRole.Viewer,
            _pairingCode,
            cancellationToken,
            relayTicket: _relayTicket).ConfigureAwait(false);
        // Stores the transport as inactive with no permissions, so input is dropped until an
        // approval arrives.
        SetState(transport, active: false, SessionPermission.None);
        try
        {
            await transport.SendJsonAsync(SecureMessageType.ViewerIntroduction, introduction, cancellationToken).ConfigureAwait(false);
            status(I18n.T("Session.ViewerWaitingApproval"));

            using var consentWait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The two-minute limit applies only to the consent wait. Its cancellation is not
            // caught here and propagates out of RunAsync after cleanup.
            consentWait.CancelAfter(TimeSpan.FromMinutes(2));
            using var decisionMessage = await transport.ReceiveAsync(consentWait.Token).ConfigureAwait(false);
            if (decisionMessage.MessageType != SecureMessageType.ConsentDecision)
                throw new ProtocolException("Host did not return a consent decision.");
            if (decisionMessage.Payload.Length > 2048)
                throw new ProtocolException("Host consent payload is too large.");
            var decision = ProtocolJson.Deserialize<ConsentDecision>(decisionMessage.Payload);
            // Validation runs before the callback, so consentReceived never sees permissions or an
            // expiry outside the accepted ranges.
            ValidateDecision(introduction, decision);
            consentReceived(decision);
            if (!decision.Approved)
            {
                status(I18n.T("Session.HostRejected"));
            }
            else
            {
                SetState(transport, active: true, decision.Permissions);
                status(decision.Permissions.HasFlag(SessionPermission.ControlKeyboardMouse)
                    ? I18n.T("Session.ActiveViewControl")
                    : I18n.T("Session.ActiveViewOnly"));
                using var sessionTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // Session length follows the host's expiry, which ValidateDecision limited to at
                // most two hours and one minute from its check.
                sessionTimeout.CancelAfter(decision.ExpiresAtUtc - DateTimeOffset.UtcNow);
                // Frames are checked against the most recent screen information, and a frame that
                // arrives before any metadata ends the session with a ProtocolException.
                ScreenInformation? latest = null;
                try
                {
                    while (!sessionTimeout.IsCancellationRequested)
                    {
                        using var message = await transport.ReceiveAsync(sessionTimeout.Token).ConfigureAwait(false);
                        switch (message.MessageType)
                        {
                            case SecureMessageType.ScreenInformation:
                                if (message.Payload.Length > 1024)
                                    throw new ProtocolException("Screen information payload is too large.");
                                latest = ProtocolJson.Deserialize<ScreenInformation>(message.Payload);
                                ValidateScreenInformation(latest);
                                screenInformation(latest);
                                break;
                            case SecureMessageType.ScreenFrame:
                                // Frames must be between 128 bytes and 7 MiB.
                                if (latest is null || message.Payload.Length is < 128 or > 7 * 1024 * 1024)
                                    throw new ProtocolException("Screen frame arrived without valid screen information.");
                                // Dimensions are read from the JPEG markers before decoding, so a
                                // frame whose declared size differs from the metadata is rejected
                                // without being decoded. The decoded image is checked again below.
                                var dimensions = ReadJpegDimensions(message.Payload);
                                if (dimensions.Width != latest.FrameWidth || dimensions.Height != latest.FrameHeight)
                                    throw new ProtocolException("JPEG dimensions do not match the authenticated metadata.");
                                using (var jpeg = new MemoryStream(message.Payload, writable: false))
                                using (var image = Image.FromStream(jpeg, useEmbeddedColorManagement: false, validateImageData: true))
                                {
                                    if (image.Width != latest.FrameWidth || image.Height != latest.FrameHeight)
                                        throw new ProtocolException("Screen frame dimensions do not match the authenticated metadata.");
                                    // Copies into a standalone Bitmap so it stays usable after the
                                    // stream and image are disposed.
                                    var bitmap = new Bitmap(image);
                                    try
                                    {
                                        frameReceived(bitmap);
                                        // Ownership passes to frameReceived, and clearing the
                                        // local keeps finally from disposing it. If the callback
                                        // throws, the bitmap is disposed here instead.
                                        bitmap = null;
                                    }
                                    finally { bitmap?.Dispose(); }
                                }
                                break;
                            // Heartbeats carry nothing to process, and receiving one just keeps
                            // the loop waiting for the next message.
                            case SecureMessageType.Heartbeat:
                                break;
                            case SecureMessageType.EndSession:
                                status(I18n.T("Session.EndedByHost"));
                                return;
                            default:
                                throw new ProtocolException("Host sent an unexpected post-consent message.");
                        }
                    }
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && sessionTimeout.IsCancellationRequested)
                {
                    status(I18n.T("Session.TimeExpired"));
                }
            }
        }
        finally
        {
            // State is cleared before ending the channel so SendInputAsync stops using this
            // transport. EndAsync gets one second, and the await using then disposes the
            // transport.
            SetState(null, false, SessionPermission.None);
            using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(1));
            await transport.EndAsync("viewer-ended", cleanup.Token).ConfigureAwait(false);
        }
    }

    public async Task SendInputAsync(RemoteInputEvent input, CancellationToken cancellationToken)
    {
        await _inputSendGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            SecurePeerSession? transport;
            // Takes a snapshot under the lock and sends outside it. When the session is inactive
            // or lacks ControlKeyboardMouse, the event is silently dropped.
            lock (_stateGate)
                transport = _isActive && _permissions.HasFlag(SessionPermission.ControlKeyboardMouse) ? _transport : null;
            if (transport is null) return;
            await transport.SendJsonAsync(SecureMessageType.RemoteInput, input, cancellationToken).ConfigureAwait(false);
        }
        finally { _ = _inputSendGate.Release(); }
    }

    private void SetState(SecurePeerSession? transport, bool active, SessionPermission permissions)
    {
        lock (_stateGate)
        {
            _transport = transport;
            _isActive = active;
            _permissions = permissions;
        }
    }

    private static void ValidateScreenInformation(ScreenInformation information)
    {
        // Each screen side must be 1 to 32768, the origin within ±32768 and the frame at most 3840
        // by 2160, matching the limits in ReadJpegDimensions.
        if (information.Width is < 1 or > 32768 || information.Height is < 1 or > 32768 ||
            information.Left is < -32768 or > 32768 || information.Top is < -32768 or > 32768 ||
            information.FrameWidth is < 1 or > 3840 || information.FrameHeight is < 1 or > 2160)
            throw new ProtocolException("Screen information is outside safe bounds.");
    }

    private static void ValidateDecision(ViewerIntroduction introduction, ConsentDecision decision)
    {
        const SessionPermission maximumPermission = SessionPermission.ViewScreen | SessionPermission.ControlKeyboardMouse;
        const SessionPermission invalidPermissions = ~maximumPermission;
        // Granted permissions must lie within ViewScreen and ControlKeyboardMouse and within what
        // was requested. For example, requesting ViewScreen only and receiving
        // ViewScreen|ControlKeyboardMouse throws. Because && binds tighter than ||, the ViewScreen
        // and expiry checks apply only to approvals, so a rejection passes with any expiry.
        if ((decision.Permissions & invalidPermissions) != SessionPermission.None ||
            (decision.Permissions & ~introduction.RequestedPermissions) != SessionPermission.None ||
            decision.Approved &&
            (!decision.Permissions.HasFlag(SessionPermission.ViewScreen) ||
             decision.ExpiresAtUtc <= DateTimeOffset.UtcNow ||
             decision.ExpiresAtUtc > DateTimeOffset.UtcNow.AddHours(2).AddMinutes(1)))
            throw new ProtocolException("Host consent decision is outside safe bounds.");
    }

    private static Size ReadJpegDimensions(ReadOnlySpan<byte> jpeg)
    {
        // A JPEG must begin with the start-of-image marker FF D8.
        if (jpeg.Length < 4 || jpeg[0] != 0xFF || jpeg[1] != 0xD8)
            throw new ProtocolException("Screen frame is not a JPEG image.");

        var offset = 2;
        while (offset + 3 < jpeg.Length)
        {
            // Skips FF fill bytes before each marker code.
            while (offset < jpeg.Length && jpeg[offset] == 0xFF)
                offset++;
            if (offset >= jpeg.Length)
                break;

            var marker = jpeg[offset++];
            // Start-of-image, end-of-image, restart and TEM markers stand alone with no length
            // field, so scanning moves straight on.
            if (marker is 0xD8 or 0xD9 or >= 0xD0 and <= 0xD7 || marker == 0x01)
                continue;
            if (offset + 1 >= jpeg.Length)
                break;
            // The big-endian length counts its own two bytes plus the payload. For example, bytes
            // 00 11 give 17, and offset then jumps 17 bytes to the next marker.
            var segmentLength = (jpeg[offset] << 8) | jpeg[offset + 1];
            if (segmentLength < 2 || offset + segmentLength > jpeg.Length)
                break;
            if (IsStartOfFrame(marker) && segmentLength >= 7)
            {
                // In a start-of-frame segment the length is followed by one precision byte, then
                // height and width as big-endian 16-bit values, hence offsets 3 and 5.
                var height = (jpeg[offset + 3] << 8) | jpeg[offset + 4];
                var width = (jpeg[offset + 5] << 8) | jpeg[offset + 6];
                if (width is < 1 or > 3840 || height is < 1 or > 2160)
                    throw new ProtocolException("JPEG dimensions are outside safe bounds.");
                return new Size(width, height);
            }
            offset += segmentLength;
        }
        // Reached when the scan runs out of data or meets a bad length before finding any
        // start-of-frame segment.
        throw new ProtocolException("JPEG dimensions are missing or malformed.");
    }

    /// <summary>
    /// Start-of-frame codes run from C0 to CF, excluding C4, C8 and CC, which are not frame
    /// headers.
    /// </summary>
    private static bool IsStartOfFrame(byte marker) => marker is 0xC0 or 0xC1 or 0xC2 or 0xC3 or
        0xC5 or 0xC6 or 0xC7 or 0xC9 or 0xCA or 0xCB or 0xCD or 0xCE or 0xCF;
}
