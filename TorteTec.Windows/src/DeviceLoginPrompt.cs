/*
 * Immutable positional record; ExpiresIn is a plain integer lifetime rather than a timestamp like
 * ExpiresAtUtc.
 */
namespace TorteTec.Windows;

internal sealed record DeviceLoginPrompt(string UserCode, Uri VerificationUriComplete, int ExpiresIn);
