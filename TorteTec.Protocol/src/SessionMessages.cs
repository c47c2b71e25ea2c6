/*
 * JSON shapes exchanged inside the encrypted channel once the handshake is done: the viewer's
 * introduction, the host's consent decision, the host's screen geometry, and typed input from the
 * viewer. Property names come out snake_case through ProtocolJson.
 */
namespace TorteTec.Protocol;

[Flags]
public enum SessionPermission
{
    None = 0,
    ViewScreen = 1,
    ControlKeyboardMouse = 2
}

public sealed record ViewerIntroduction(string OperatorName, string Reason, SessionPermission RequestedPermissions);

public sealed record ConsentDecision(bool Approved, SessionPermission Permissions, DateTimeOffset ExpiresAtUtc);

public sealed record ScreenInformation(int Width, int Height, int Left, int Top, int FrameWidth, int FrameHeight);

public sealed record RemoteInputEvent(string Text);
