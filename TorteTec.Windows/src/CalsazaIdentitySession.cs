/*
 * Immutable positional record with value equality, bundling the access token, identity fields and
 * an absolute expiry timestamp.
 */
namespace TorteTec.Windows;

internal sealed record CalsazaIdentitySession(
  string AccessToken,
  string Subject,
  string DisplayName,
  string PreferredUsername,
  string Locale,
  DateTimeOffset ExpiresAtUtc);
