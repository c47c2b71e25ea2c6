/*
 * The small shared pieces of the wire protocol: the two peer roles, the message types a secure
 * frame can carry (numbered from 1, so a zeroed type byte is never valid), the four magic bytes
 * that open every frame header, and the exception raised for any message that breaks the rules.
 */
namespace TorteTec.Protocol;

public enum PeerRole
{
    Host,
    Viewer
}

public enum SecureMessageType : byte
{
    KeyConfirmation = 1,
    ViewerIntroduction = 2,
    ConsentDecision = 3,
    ScreenInformation = 4,
    ScreenFrame = 5,
    RemoteInput = 6,
    Heartbeat = 7,
    EndSession = 8
}

internal static class ProtocolConstants
{
    /// <summary>
    /// "TTEC" in ASCII, written by SecureChannel.WriteHeader and checked before anything else.
    /// </summary>
    public static ReadOnlySpan<byte> Magic => "TTEC"u8;
}

public sealed class ProtocolException : Exception
{
    public ProtocolException(string message)
        : base(message)
    {
    }

    public ProtocolException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
