/*
 * Positional records hold broker replies, polled request state and address-book snapshots with no
 * logic, so each gets value equality and init-only properties from its constructor parameters.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace TorteTec.Windows;

internal sealed record HostPresenceRegistration(string PresenceToken, string DeviceCode, int ExpiresIn, int PollInterval);
internal sealed record HostConnectionRequest(string RequestId, string ViewerPublicKey, string ViewerDisplayName, string ViewerIdentityKind, string Reason, int RequestedPermissions, int ExpiresIn);
internal sealed record BrokerConnectionCreated(string RequestId, string HostPublicKey, string HostDisplayName, string HostIdentityKind, int ExpiresIn, int PollInterval);
/// <summary>
/// PairingId and RelayTicket are nullable, so callers must handle their absence.
/// </summary>
internal sealed record BrokerConnectionState(int Status, string? PairingId, string? RelayTicket, int RetryAfter);
internal sealed record BrokerHostAcceptance(string RelayTicket, int ExpiresIn);
internal sealed record SyncedDeviceEntry(string EntryId, string PublicDeviceId, string Alias, string Role, DateTimeOffset FirstConnectedAtUtc, DateTimeOffset LastConnectedAtUtc, long Version);
internal sealed record AddressBookSnapshot(long Revision, SyncedDeviceEntry[] Entries);
