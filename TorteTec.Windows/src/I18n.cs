/*
 * Holds three in-memory string catalogs (English, Persian, Russian) and serves interface text from
 * whichever one matches the active locale code kept in a single static field. Initialize must run
 * first: it validates the catalogs, picks the locale from a saved choice or the system UI culture,
 * and pushes the matching culture onto the process. T looks up plain strings and F adds one-marker
 * plural expansion and culture-aware formatting on top of T. The layout properties all read the
 * same locale field, so a form built after SaveLocale gets mirrored alignment and reading order
 * when Persian is chosen. SaveLocale writes the choice to disk atomically before switching the
 * in-memory locale and culture.
 */
using System.Globalization;
using System.Text;

namespace TorteTec.Windows;

/// <summary>
/// Small WinForms localization layer. UI strings stay in reviewed code
/// catalogs so no remote request or file can alter their meaning.
/// </summary>
internal static partial class I18n
{
    /// <summary>
    /// Returns the raw locale code currently in effect; before Initialize or SaveLocale runs it is
    /// the field's initial "en", so callers never see null here.
    /// </summary>
    public static string Locale => _locale;

    /// <summary>
    /// Persian is the only right-to-left language in the catalogs, so an ordinal comparison against
    /// "fa" is the whole test; Russian and English, and any unrecognized code, read as
    /// left-to-right.
    /// </summary>
    public static bool IsRightToLeft => string.Equals(_locale, "fa", StringComparison.Ordinal);

    /// <summary>
    /// Maps the boolean onto the WinForms RightToLeft enum so forms and controls can assign it
    /// directly; RightToLeft.No is used rather than Inherit so a left-to-right locale explicitly
    /// overrides any inherited setting.
    /// </summary>
    public static RightToLeft Direction => IsRightToLeft ? RightToLeft.Yes : RightToLeft.No;

    /// <summary>
    /// "Leading" means the side where reading starts: left for English and Russian, right for
    /// Persian. Using this instead of a fixed MiddleLeft keeps vertically centred labels anchored
    /// to the start of the text in both directions.
    /// </summary>
    public static ContentAlignment MiddleLeading => IsRightToLeft
        ? ContentAlignment.MiddleRight
        : ContentAlignment.MiddleLeft;

    /// <summary>
    /// Same leading-edge rule as MiddleLeading, for content pinned to the top: TopRight under
    /// Persian, TopLeft otherwise.
    /// </summary>
    public static ContentAlignment TopLeading => IsRightToLeft
        ? ContentAlignment.TopRight
        : ContentAlignment.TopLeft;

    /// <summary>
    /// Same leading-edge rule for content pinned to the bottom: BottomRight under Persian,
    /// BottomLeft otherwise.
    /// </summary>
    public static ContentAlignment BottomLeading => IsRightToLeft
        ? ContentAlignment.BottomRight
        : ContentAlignment.BottomLeft;

    /// <summary>
    /// Text-box and column alignment use the HorizontalAlignment enum rather than ContentAlignment,
    /// so this supplies the leading edge in that type: Right under Persian, Left otherwise.
    /// </summary>
    public static HorizontalAlignment HorizontalLeading => IsRightToLeft
        ? HorizontalAlignment.Right
        : HorizontalAlignment.Left;

    /// <summary>
    /// Message boxes do not inherit a form's RightToLeft setting, so Persian needs both flags:
    /// RtlReading orders the text right-to-left and RightAlign moves it to the right edge. For
    /// other locales the literal 0 converts to an empty flag set, so the box keeps its default
    /// layout.
    /// </summary>
    public static MessageBoxOptions MessageBoxDirection => IsRightToLeft
        ? MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign
        : 0;

    /// <summary>
    /// Builds a per-user path under the local application data folder plus two fixed subfolders,
    /// ending in a plain text file that holds one locale code. It is recomputed on every read, so
    /// nothing is cached between calls.
    /// </summary>
    internal static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "Calsaza Online",
        "TorteTec",
        "locale.txt");

    /// <summary>
    /// Has to run once at startup before any text is shown. The steps are ordered so that a broken
    /// catalog fails before the locale or the process culture changes.
    /// </summary>
    public static void Initialize()
    {
        // Throws InvalidOperationException naming the first English key that is missing from, or
        // blank in, another catalog, so a bad catalog stops startup instead of showing empty
        // labels later.
        ValidateCatalogs();
        // The saved choice takes priority; only when that lookup yields null does the current UI
        // culture decide. For example, with nothing saved and a system culture of fa-IR,
        // DetectLocale returns "fa".
        _locale = TryReadSavedLocale() ?? DetectLocale(CultureInfo.CurrentUICulture);
        // Applies the chosen locale to the process cultures so that later formatting, and threads
        // started after this call, use it without passing a culture explicitly.
        ApplyCulture();
    }

    /// <summary>
    /// Reduces a culture to one of the three supported codes using only its two-letter language
    /// name, so every regional variant of a language maps to the same catalog.
    /// </summary>
    public static string DetectLocale(CultureInfo culture)
    {
        // A null culture is rejected with ArgumentNullException here rather than surfacing as a
        // NullReferenceException on the property access below.
        ArgumentNullException.ThrowIfNull(culture);
        // Examples: ru-RU gives "ru" and then "ru"; fa-IR gives "fa"; de-DE gives "de", which
        // falls through to "en". The invariant culture reports "iv", which also becomes "en".
        return NormalizeLocale(culture.TwoLetterISOLanguageName);
    }

    /// <summary>
    /// Turns any input, including null, blank or unsupported text, into exactly one of "en", "fa"
    /// or "ru", so callers can store or compare the result without further checks.
    /// </summary>
    public static string NormalizeLocale(string? locale)
    {
        // Trimming and ToLowerInvariant make the match case- and space-insensitive, so "  FA-IR "
        // becomes "fa". A null input makes the whole expression null, which matches no named case
        // and lands on the "en" default. Only the listed forms are recognized: "ru-UA" or "fa-AF"
        // fall to "en", because the full tag is compared and not just its language part.
        return locale?.Trim().ToLowerInvariant() switch
        {
            "fa" or "fa-ir" => "fa",
            "ru" or "ru-ru" => "ru",
            _ => "en"
        };
    }

    /// <summary>
    /// Persists the user's choice and then switches to it. Any input is accepted; an unsupported
    /// code is stored as "en".
    /// </summary>
    public static void SaveLocale(string locale)
    {
        // Normalizing before writing means the file only ever receives one of the three supported
        // codes from this method, whatever the caller passed.
        var selected = NormalizeLocale(locale);
        // Creates the vendor and product folders on first save; it does nothing if they already
        // exist. The null-forgiving operator relies on SettingsPath always having a parent
        // directory, which Path.Combine guarantees here.
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        // A sibling temporary file in the same folder lets the move below replace the real file in
        // one step on the same volume.
        var tempPath = SettingsPath + ".tmp";
        // Writes the code followed by a newline and no byte-order mark, so the file holds just the
        // bytes of, for example, "ru" and a line ending.
        File.WriteAllText(
            tempPath,
            selected + Environment.NewLine,
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        // Replacing the old file with overwrite means a reader sees either the previous whole file
        // or the new whole file, never a half-written one. If the write or move throws, the
        // exception propagates before the next two lines, so the in-memory locale and culture stay
        // as they were.
        File.Move(tempPath, SettingsPath, overwrite: true);
        // The in-memory switch happens only after the disk write succeeded, which keeps the
        // running locale and the saved one in agreement.
        _locale = selected;
        // Reapplies the process cultures for the new locale. Text already placed on existing
        // controls is not touched by this method; only later T and F calls and layout property
        // reads see the change.
        ApplyCulture();
    }

    /// <summary>
    /// Reads the code SaveLocale wrote. No file, or one that can't be read, gives null, so
    /// Initialize falls back to the system culture.
    /// </summary>
    private static string? TryReadSavedLocale()
    {
        try
        {
            return File.Exists(SettingsPath) ? NormalizeLocale(File.ReadAllText(SettingsPath)) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the current catalog's text for a key. Every catalog starts as a copy of English, so
    /// any key English knows always resolves, in the current language or in English where no
    /// translation overrides it. A key unknown to every catalog comes back as the key in square
    /// brackets instead of throwing.
    /// </summary>
    public static string T(string key)
    {
        // A null, empty or whitespace-only key throws ArgumentNullException or ArgumentException
        // rather than being looked up or bracketed.
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        // Keys are compared ordinally, so case matters: "main.stop" does not find "Main.Stop".
        if (CurrentCatalog().TryGetValue(key, out var value))
        {
            return value;
        }

        // Example: T("Foo.Bar") with no such entry returns "[Foo.Bar]", which makes the missing
        // key visible on screen instead of crashing the form.
        return English.TryGetValue(key, out var fallback) ? fallback : "[" + key + "]";
    }

    /// <summary>
    /// Formats a catalog entry with arguments. The entry is fetched through T, its plural marker
    /// (if any) is replaced, and then composite formatting fills the placeholders using the active
    /// locale's specific culture.
    /// </summary>
    public static string F(string key, params object?[] arguments)
    {
        // Reuses T's lookup and fallback, so an unknown key is formatted as its bracketed form,
        // which contains no placeholders.
        var pattern = T(key);
        // Plural expansion must run before string.Format, because it consumes the marker text that
        // composite formatting would otherwise treat as a format specifier on argument 0.
        pattern = ExpandSimplePlural(pattern, arguments);
        // Placeholders are filled with culture-specific formatting (number separators and the like
        // for fa-IR, ru-RU or en-US). Any literal brace in an entry must be doubled, and a
        // placeholder index beyond the supplied arguments throws FormatException.
        return string.Format(CurrentCulture(), pattern, arguments);
    }

    /// <summary>
    /// Builds the language picker list in a fixed order: English, Russian, Persian. Each display
    /// name is translated into the current language, so under Russian the first entry reads
    /// "Английский". The codes are exactly the outputs of NormalizeLocale, so passing a selected
    /// code to SaveLocale keeps it unchanged.
    /// </summary>
    public static IReadOnlyList<LanguageChoice> LanguageChoices() =>
    [
        new LanguageChoice("en", T("Language.English")),
        new LanguageChoice("ru", T("Language.Russian")),
        new LanguageChoice("fa", T("Language.Persian"))
    ];

    /// <summary>
    /// Exposes the English key set as the master list of keys; the other catalogs are built from
    /// it, so it also covers every key they contain unless a translation adds a new one.
    /// </summary>
    internal static IReadOnlyCollection<string> Keys => English.Keys;

    /// <summary>
    /// Looks a key up in a named catalog without changing the active locale. The locale string goes
    /// through NormalizeLocale, so "RU-RU" reads the Russian catalog and an unsupported code reads
    /// English. Unlike T, an unknown key throws KeyNotFoundException from the English indexer
    /// instead of returning a bracketed key.
    /// </summary>
    internal static string TranslateForTest(string locale, string key)
    {
        // The English indexer is reached only when the chosen catalog lacks the key; since Persian
        // and Russian start as copies of English, that happens only for keys unknown to all three.
        return CatalogFor(NormalizeLocale(locale)).TryGetValue(key, out var value)
            ? value
            : English[key];
    }

    /// <summary>
    /// Walks every English key and demands that both other catalogs contain it and that none of the
    /// three texts is null, empty or whitespace. Keys present only in Persian or Russian are never
    /// visited.
    /// </summary>
    internal static void ValidateCatalogs()
    {
        // English drives the loop, so it is the reference set: a key added there must also hold
        // usable text in the other two, or this loop throws.
        foreach (var key in English.Keys)
        {
            // Because the other catalogs begin as copies of English, the ContainsKey checks pass
            // for any English key; the whitespace checks catch an entry that a translation
            // overrode with blank text, and a blank English entry fails all three catalogs at
            // once.
            if (!Persian.ContainsKey(key) ||
                !Russian.ContainsKey(key) ||
                string.IsNullOrWhiteSpace(English[key]) ||
                string.IsNullOrWhiteSpace(Persian[key]) ||
                string.IsNullOrWhiteSpace(Russian[key]))
            {
                // The message names the key, for example "Localization catalog is incomplete:
                // Main.Stop", and stops at the first failure found in the English dictionary's
                // enumeration order.
                throw new InvalidOperationException(
                    "Localization catalog is incomplete: " + key);
            }
        }
    }

    /// <summary>
    /// Reads the locale field on every call, so after SaveLocale the very next T call uses the new
    /// catalog.
    /// </summary>
    private static IReadOnlyDictionary<string, string> CurrentCatalog() =>
        CatalogFor(_locale);

    /// <summary>
    /// Maps a code to its catalog; anything other than "fa" or "ru", including an unnormalized
    /// value such as "RU", falls to English.
    /// </summary>
    private static IReadOnlyDictionary<string, string> CatalogFor(string locale)
    {
        return locale switch
        {
            "fa" => Persian,
            "ru" => Russian,
            _ => English
        };
    }

    /// <summary>
    /// Builds the specific culture that matches the locale code, with the same default-to-English
    /// rule as CatalogFor. A new CultureInfo is created on each call rather than cached.
    /// </summary>
    private static CultureInfo CurrentCulture()
    {
        // Specific region cultures are used instead of the neutral "fa", "ru" or "en" so that
        // number, date and currency formatting have concrete regional rules available.
        return new CultureInfo(_locale switch
        {
            "fa" => "fa-IR",
            "ru" => "ru-RU",
            _ => "en-US"
        });
    }

    /// <summary>
    /// Sets the culture on the calling thread and the defaults for threads started later. Threads
    /// that are already running keep their own culture.
    /// </summary>
    private static void ApplyCulture()
    {
        // Computed once and reused for all four assignments, so every setting receives the same
        // instance.
        var culture = CurrentCulture();
        // CurrentCulture governs formatting of numbers and dates on the calling thread;
        // CurrentUICulture governs resource lookup on that thread.
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;
        // The DefaultThread values only affect threads created after this point, which is why they
        // are set alongside the current-thread values.
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
    }

    /// <summary>
    /// Replaces the first "{0:plural:singular|plural}" marker in a pattern with one of its two
    /// options, chosen by the first argument. Example with pattern "{0} {0:plural:ID|IDs}": the
    /// prefix starts at index 4, is 10 characters long, and the closing brace sits at index 20, so
    /// the options are "ID" and "IDs". A first argument of 1 gives "{0} ID"; 3 gives "{0} IDs",
    /// which string.Format turns into "3 IDs".
    /// </summary>
    private static string ExpandSimplePlural(string pattern, object?[] arguments)
    {
        // The marker is tied to argument 0 by its literal text; a marker naming any other index is
        // not recognized.
        const string Prefix = "{0:plural:";
        // Only the first occurrence is found; a second marker later in the same pattern is left as
        // written.
        var start = pattern.IndexOf(Prefix, StringComparison.Ordinal);
        // With no marker, or no arguments to count from, the pattern comes back untouched and the
        // rest of the method is skipped.
        if (start < 0 || arguments.Length == 0)
        {
            return pattern;
        }

        // The search for the closing brace starts after the prefix, so the brace that opens the
        // marker is never mistaken for its end; without a closing brace the pattern is returned
        // unchanged.
        var end = pattern.IndexOf('}', start + Prefix.Length);
        if (end < 0)
        {
            return pattern;
        }

        // Splitting with a limit of 2 keeps any further vertical bar inside the second option:
        // "a|b|c" gives "a" and "b|c".
        var options = pattern[(start + Prefix.Length)..end].Split('|', 2);
        // A marker without a vertical bar, such as "{0:plural:IDs}", yields one piece and leaves
        // the pattern unchanged.
        if (options.Length != 2)
        {
            return pattern;
        }

        // The first argument is converted to a 64-bit integer with invariant rules, so an int, a
        // long or a numeric string such as "3" all count.
        var count = Convert.ToInt64(arguments[0], CultureInfo.InvariantCulture);
        // Only a count of exactly 1 picks the first option; 0, negative numbers and anything above
        // 1 pick the second. The marker, closing brace included, is cut out and the rest of the
        // pattern is kept on both sides.
        return pattern[..start] + (count == 1 ? options[0] : options[1]) + pattern[(end + 1)..];
    }

    /// <summary>
    /// The reference catalog: every key the program may request must exist here, and the other two
    /// catalogs are built as copies of it. Keys are compared ordinally. It must stay declared above
    /// Persian and Russian in this file, because static field initializers run in textual order and
    /// their copy constructors read this dictionary. Entries passed to F keep their placeholders;
    /// only the synced-IDs entry uses the plural marker.
    /// </summary>
    private static readonly Dictionary<string, string> English =
        new(StringComparer.Ordinal)
        {
            ["App.AlreadyRunning"] =
                "TorteTec is already open.",
            ["App.Title"] = "TorteTec 2.3",
            ["Language.Label"] = "Language",
            ["Language.English"] = "English",
            ["Language.Russian"] = "Russian",
            ["Language.Persian"] = "Persian",
            ["Common.Unknown"] = "Unknown",
            ["Common.Cancel"] = "Cancel",
            ["Common.TechnicalSupport"] = "Technical support",
            ["Main.HostCodeLoading"] = "Getting a secure ID…",
            ["Main.DeviceIdentityBuilding"] =
                "Creating this device's secure identity…",
            ["Main.NewCode"] = "New ID",
            ["Main.Stop"] = "Stop",
            ["Main.CopyCode"] = "Copy ID",
            ["Main.ViewerInitial"] =
                "Enter the other computer's 9-digit ID. Sign-in is not required.",
            ["Main.SecureConnect"] = "Secure connect",
            ["Main.ConnectionOptions"] = "Connection options",
            ["Main.Disconnect"] = "Disconnect",
            ["Main.ViewOnlyHostApproval"] = "View only • Host approval required",
            ["Main.Settings"] = "Settings",
            ["Main.SignIn"] = "Sign in with Calsaza ID",
            ["Main.SignOut"] = "Sign out of Calsaza ID",
            ["Main.SigningIn"] = "Signing in…",
            ["Main.Preparing"] = "Preparing",
            ["Main.EstablishingEncrypted"] = "Establishing an encrypted connection…",
            ["Main.BrandName"] = "TorteTec",
            ["Main.BrandSubtitle"] = "TorteTec • Independent core",
            ["Main.ThisDevice"] = "This device",
            ["Main.ThisDeviceDescription"] =
                "This short ID only locates your device. A separate encryption key is created, and final approval always happens on this computer.",
            ["Main.ThisDeviceId"] = "This device's 9-digit ID",
            ["Main.LocatorDescription"] =
                "The 9-digit ID is only a public locator. The real secret is created with ECDH between the two devices and is never visible to the Relay.",
            ["Main.ConnectOther"] = "Connect to another device",
            ["Main.ConnectOtherDescription"] =
                "Enter the destination computer's 9-digit ID. It also works without an account and always requires approval on the destination.",
            ["Main.DestinationId"] = "Destination device ID",
            ["Main.ControlSecurityDescription"] =
                "For your security, mouse and keyboard control is enabled only after a separate request and approval.",
            ["Main.EndToEndEncryption"] = "End-to-end encryption",
            ["Main.ExplicitHostApproval"] = "Explicit host approval",
            ["Main.InstantDisconnect"] = "Instant disconnect",
            ["Main.RemoteSession"] = "Tortetec session",
            ["Main.DisablingId"] = "Disabling the ID…",
            ["Main.Disconnecting"] = "Disconnecting…",
            ["Main.DeviceActivating"] =
                "Securely activating this device. No account is required…",
            ["Main.DeviceReadyGettingId"] = "Device ready. Getting its 9-digit ID…",
            ["Main.RetryActivationSuffix"] = " Select “Activate” to try again.",
            ["Main.IdentityExpiredRelogin"] =
                "Your Calsaza ID session expired. Please sign in again.",
            ["Main.IdentitySignedOutCoreActive"] =
                "Signed out of Calsaza ID. Account-free connections remain active.",
            ["Main.LoginCode"] =
                "Calsaza ID sign-in code: {0} — confirm this same code in your browser.",
            ["Main.IdentityVerification"] = "Identity verification",
            ["Main.IdentityLoginCancelled"] = "Calsaza ID sign-in was cancelled.",
            ["Main.IdentitySignedInAccessible"] =
                "Signed in as {0}; synchronization is active",
            ["Main.IdentityOptionalAccessible"] = "Optional sign-in for synchronizing devices",
            ["Main.ViewAndControl"] = "View and control",
            ["Main.ViewOnly"] = "View only",
            ["Main.GuestNoAccount"] = "Guest without an account",
            ["Main.AccountFreeActive"] =
                "Account-free connection is active. Calsaza ID only synchronizes device IDs.",
            ["Main.AccountFreeReady"] = "Ready without an account",
            ["Main.IdentityActive"] = "Calsaza ID active",
            ["Main.SyncedIds"] = "Calsaza ID active • {0} synchronized {0:plural:ID|IDs}",
            ["Main.IdentityExpiredCoreContinues"] =
                "Your Calsaza ID session expired. Account-free connection continues.",
            ["Main.SyncUnavailable"] = "Connected • Synchronization is temporarily unavailable",
            ["Main.DeviceNotReadyRetrying"] =
                "The secure device identity is not ready yet. Retrying…",
            ["Main.Receiving"] = "Receiving…",
            ["Main.RegisteringPresence"] =
                "Securely registering this device…",
            ["Main.DeviceSessionUnavailable"] =
                "The secure device session is unavailable.",
            ["Main.ReadyShareTrusted"] =
                "Ready to connect. Share the ID only with someone you trust.",
            ["Main.VerifiedRequest"] =
                "Verified Calsaza ID request from {0}. Your approval is required.",
            ["Main.GuestRequest"] =
                "Guest request from {0}. Your approval is required.",
            ["Main.ReadyPreviousRejected"] =
                "Ready to connect. The previous request was rejected and the ID remains valid.",
            ["Main.RefreshingDeviceId"] = "Refreshing the device ID…",
            ["Main.RequestAcceptedEncrypting"] =
                "Request from {0} accepted. Creating an encrypted channel…",
            ["Main.SessionEndedRefreshing"] =
                "Session ended. Creating a fresh ID for the next connection…",
            ["Main.ServerUnavailableRetrying"] =
                "The TorteTec server is temporarily unavailable. Retrying…",
            ["Main.CreatingFreshId"] = "Creating a fresh ID…",
            ["Main.DeviceIdDisabled"] = "This device ID is disabled.",
            ["Main.IdentityExpiredHostingContinues"] =
                "Your Calsaza ID session expired. Hosting continues without an account.",
            ["Main.RefreshingSecureSession"] =
                "Refreshing the secure device session…",
            ["Main.DeviceNotReadyWait"] =
                "The secure device identity is not ready yet. Wait a moment and try again.",
            ["Main.DestinationMustBeNineDigits"] =
                "The destination ID must contain exactly 9 digits.",
            ["Main.InvalidNameOrReason"] = "The device name or connection reason is invalid.",
            ["Main.SendingGuestRequest"] =
                "Sending a guest request to the destination computer…",
            ["Main.SendingVerifiedRequest"] =
                "Sending a Calsaza ID verified request…",
            ["Main.WaitingForResponse"] = "Waiting for {0} to respond…",
            ["Main.ConnectionRequestExpired"] =
                "The connection request expired. Get the destination ID again.",
            ["Main.DestinationRejected"] = "The destination computer did not accept the request.",
            ["Main.ServerKeyMismatch"] =
                "The server response does not match this device's connection key.",
            ["Main.EstablishingE2E"] =
                "Establishing an end-to-end encrypted channel…",
            ["Main.SessionEnded"] = "Session ended.",
            ["Main.ConnectionDisconnected"] = "Connection disconnected.",
            ["Main.InvalidatingPreviousId"] =
                "Invalidating the previous ID…",
            ["Main.SettingsSavedReconnect"] = "Settings saved. Reconnecting…",
            ["Main.HostApprovalRequired"] = "Host approval required",
            ["Main.SessionInactive"] = "The session is no longer active.",
            ["Main.HostWindowClosed"] = "The host window was closed.",
            ["Main.LocalDisconnect"] = "Connection stopped locally.",
            ["Main.WaitingFirstFrame"] = "Waiting for the first image…",
            ["Main.FrameSaved"] = "Image {0} saved to {1} ({2} × {3}).",
            ["Main.RequestRejected"] = "Request rejected.",
            ["Main.CodeCopied"] = "ID copied. Send it only to someone you trust.",
            ["Main.ClipboardUnavailable"] =
                "The clipboard is unavailable. Transfer the ID manually.",
            ["Main.Ready"] = "Ready to connect",
            ["Main.RequestMarker"] = "request",
            ["Main.ServerMarker"] = "server",
            ["Main.ActiveSession"] = "Active session",
            ["Main.Retrying"] = "Retrying",
            ["Main.Refresh"] = "Refresh",
            ["Main.Activate"] = "Activate",
            ["Main.Connecting"] = "Connecting",
            ["Main.Disabled"] = "Disabled",
            ["Options.Title"] = "Connection options — TorteTec",
            ["Options.BeforeConnecting"] = "Before connecting",
            ["Options.Description"] =
                "This information is shown to the destination computer to verify your identity and the purpose of the connection.",
            ["Options.YourName"] = "Your name",
            ["Options.OperatorAccessible"] = "Operator name",
            ["Options.Reason"] = "Connection reason",
            ["Options.RequestControl"] = "Request mouse and keyboard control",
            ["Options.ControlAccessible"] =
                "The host must approve this permission before control can be enabled.",
            ["Options.HostCanLimit"] =
                "The destination computer can always reject the request or allow viewing only.",
            ["Options.Continue"] = "Continue",
            ["Options.NameValidation"] = "Your name must contain 1 to 80 characters.",
            ["Options.ReasonValidation"] =
                "The connection reason must contain 1 to 240 characters.",
            ["Options.DefaultOperator"] = "Calsaza operator",
            ["Consent.Title"] = "Allow connection — TorteTec",
            ["Consent.Heading"] =
                "Someone wants to connect to your computer",
            ["Consent.Operator"] = "Operator",
            ["Consent.GuestNoAccount"] = "Guest without an account",
            ["Consent.IdentityDevice"] = "Calsaza ID / device",
            ["Consent.GuestDeviceId"] = "Guest device ID",
            ["Consent.Unverified"] = "Unverified",
            ["Consent.Reason"] = "Connection reason",
            ["Consent.Warning"] =
                "Allow this only if you recognize the person and the reason. You can always stop the connection with the red indicator.",
            ["Consent.AllowView"] = "Allow screen viewing",
            ["Consent.AllowControl"] =
                "Allow mouse and keyboard control",
            ["Consent.Deny"] = "Reject request",
            ["Consent.Allow"] = "Allow connection",
            ["Consent.RejectedMessage"] = "The host rejected the request.",
            ["Consent.AllowedMessage"] =
                "Connection is allowed for one hour or until it is stopped locally.",
            ["Consent.ViewPermissionMissing"] =
                "Screen-view permission was not approved.",
            ["Settings.Title"] = "Settings — TorteTec",
            ["Settings.Heading"] = "Connection settings",
            ["Settings.Description"] = "Enter the secure TorteTec Relay server address.",
            ["Settings.RelayAddress"] = "Relay address",
            ["Settings.RelayAccessible"] = "Relay server address",
            ["Settings.RelayHint"] =
                "Use wss:// on the internet. ws:// is accepted only for localhost during development.",
            ["Settings.Save"] = "Save settings",
            ["Overlay.Title"] = "TorteTec — Active connection",
            ["Overlay.StopNow"] = "Stop now",
            ["Overlay.Active"] =
                "TorteTec is connected to {0} — {1}",
            ["Overlay.ViewControlActive"] =
                "viewing and control are active",
            ["Overlay.ViewOnlyActive"] = "viewing only is active",
            ["Session.NoImage"] = "No image has been received yet",
            ["Session.HostConnectingRelay"] = "Connecting to the secure Relay…",
            ["Session.HostWaitingViewer"] = "Waiting for the operator to connect…",
            ["Session.HostEncryptedWaitingIntro"] =
                "Encrypted channel established. Waiting for the operator introduction…",
            ["Session.ConnectionRejected"] = "Connection request rejected.",
            ["Session.HostActive"] =
                "Connection active. The red indicator remains on the host computer.",
            ["Session.CaptureRetry"] = "Temporary screen-capture error. Retrying…",
            ["Session.ViewerBuildingChannel"] = "Creating an encrypted channel…",
            ["Session.ViewerWaitingApproval"] = "Waiting for host approval…",
            ["Session.HostRejected"] = "The host did not accept the request.",
            ["Session.ActiveViewControl"] =
                "Connected: viewing and control approved.",
            ["Session.ActiveViewOnly"] = "Connected: viewing only approved.",
            ["Session.EndedByHost"] = "The host ended the session.",
            ["Session.TimeExpired"] = "The allowed session time has expired.",
            ["Identity.CreatingRequest"] =
                "Creating a secure Calsaza ID request…",
            ["Identity.InvalidServerResponse"] =
                "The identity server returned an invalid response.",
            ["Identity.OpenBrowser"] =
                "Open your browser and confirm the application code.",
            ["Identity.SignedIn"] = "Signed in as {0}.",
            ["Identity.Denied"] = "Sign-in was rejected by the user.",
            ["Identity.CodeExpired"] = "The sign-in code expired. Try again.",
            ["Identity.NotCompleted"] = "Calsaza ID sign-in did not complete.",
            ["Identity.CodeExpiredCalsaza"] =
                "The Calsaza ID sign-in code expired.",
            ["Identity.InvalidToken"] =
                "The identity token is invalid.",
            ["Validation.IdentityHttps"] =
                "The identity server address must be a valid HTTPS URL.",
            ["Validation.RelayScheme"] =
                "The Relay address must start with ws:// or wss://.",
            ["Validation.RelayTls"] =
                "A non-TLS connection is allowed only for a local development Relay.",
            ["Validation.RelayQuery"] =
                "The Relay address cannot contain a query or fragment.",
            ["Validation.DeviceHttps"] = "The device service must use HTTPS.",
            ["Validation.DeviceInvalidResponse"] =
                "The device server returned an invalid response.",
            ["Validation.DeviceInvalidSession"] =
                "The received device session is invalid.",
            ["Validation.ServerTooLarge"] = "The server response is too large.",
            ["Validation.ServerEmpty"] = "The server response is empty.",
            ["Error.Cryptography"] =
                "Encryption authentication failed. Check the connection key.",
            ["Error.DeviceCode"] =
                "The device ID must contain exactly 9 digits.",
            ["Error.Timeout"] =
                "The server or the other device did not respond in time. Try again.",
            ["Error.HostNotFound"] = "No online device has this ID.",
            ["Error.RequestRejected"] =
                "The other device rejected the connection request.",
            ["Error.RequestExpired"] = "The connection approval period expired.",
            ["Error.RateLimited"] =
                "Too many attempts. Wait a moment and try again.",
            ["Error.Broker"] = "The TorteTec server did not accept the request.",
            ["Error.Http"] =
                "A secure connection to the TorteTec server could not be established.",
            ["Error.Protocol"] =
                "The other side did not send a valid TorteTec message.",
            ["Error.WebSocket"] =
                "The connection to the Relay or the other device was interrupted.",
            ["Error.Capture"] = "Windows screen capture failed.",
            ["Error.Win32"] =
                "Windows did not allow control of this window. Administrator apps and UAC cannot be controlled.",
            ["Error.SafeStop"] = "The session stopped because of a protected error.",
            ["Error.LanguageChange"] =
                "The language setting could not be saved or applied."
        };

    /// <summary>
    /// Starts as a full copy of English and then overrides entries with Persian text, so any key
    /// not listed below shows in English. Placeholders such as {0} and {1} must survive
    /// translation, because F passes the same arguments whatever the language. The synced-IDs entry
    /// here has no plural marker, so ExpandSimplePlural leaves it unchanged and only {0} is filled.
    /// </summary>
    private static readonly Dictionary<string, string> Persian =
        new(English, StringComparer.Ordinal)
        {
            ["App.AlreadyRunning"] = "وزین ریموت هم‌اکنون باز است.",
            ["App.Title"] = "TorteTec 2.3 — وزین ریموت",
            ["Language.Label"] = "زبان",
            ["Language.English"] = "انگلیسی",
            ["Language.Russian"] = "روسی",
            ["Language.Persian"] = "فارسی",
            ["Common.Unknown"] = "نامشخص",
            ["Common.Cancel"] = "انصراف",
            ["Common.TechnicalSupport"] = "پشتیبانی فنی",
            ["Main.HostCodeLoading"] = "در حال دریافت کد امن…",
            ["Main.DeviceIdentityBuilding"] =
                "در حال ساخت هویت امن این دستگاه…",
            ["Main.NewCode"] = "کد تازه",
            ["Main.Stop"] = "توقف",
            ["Main.CopyCode"] = "کپی کد",
            ["Main.ViewerInitial"] =
                "کد ۹رقمی رایانه مقصد را وارد کنید؛ ورود لازم نیست.",
            ["Main.SecureConnect"] = "اتصال امن",
            ["Main.ConnectionOptions"] = "گزینه‌های اتصال",
            ["Main.Disconnect"] = "قطع اتصال",
            ["Main.ViewOnlyHostApproval"] =
                "فقط مشاهده • تأیید میزبان الزامی است",
            ["Main.Settings"] = "تنظیمات",
            ["Main.SignIn"] = "ورود با Calsaza ID",
            ["Main.SignOut"] = "خروج از Calsaza ID",
            ["Main.SigningIn"] = "در حال ورود…",
            ["Main.Preparing"] = "در حال آماده‌سازی",
            ["Main.EstablishingEncrypted"] = "در حال برقراری اتصال رمز‌شده…",
            ["Main.BrandName"] = "وزین ریموت",
            ["Main.BrandSubtitle"] = "TorteTec • هسته مستقل",
            ["Main.ThisDevice"] = "این دستگاه",
            ["Main.ThisDeviceDescription"] =
                "این شناسه کوتاه فقط دستگاه شما را پیدا می‌کند؛ کلید رمزنگاری جداگانه ساخته می‌شود و تأیید نهایی همیشه روی همین رایانه است.",
            ["Main.ThisDeviceId"] = "شناسه ۹رقمی این دستگاه",
            ["Main.LocatorDescription"] =
                "شناسه ۹رقمی فقط locator عمومی است؛ secret واقعی با ECDH بین دو دستگاه ساخته می‌شود و Relay آن را نمی‌بیند.",
            ["Main.ConnectOther"] = "اتصال به دستگاه دیگر",
            ["Main.ConnectOtherDescription"] =
                "شناسه ۹رقمی رایانه مقصد را وارد کنید؛ اتصال بدون حساب هم کار می‌کند و همیشه روی مقصد تأیید می‌شود.",
            ["Main.DestinationId"] = "شناسه رایانه مقصد",
            ["Main.ControlSecurityDescription"] =
                "برای امنیت شما، کنترل ماوس و صفحه‌کلید فقط در صورت درخواست و تأیید جداگانه فعال می‌شود.",
            ["Main.EndToEndEncryption"] = "رمزنگاری سرتاسری",
            ["Main.ExplicitHostApproval"] = "تأیید صریح میزبان",
            ["Main.InstantDisconnect"] = "قطع فوری جلسه",
            ["Main.RemoteSession"] = "جلسه راه دور وزین",
            ["Main.DisablingId"] = "در حال غیرفعال‌کردن کد…",
            ["Main.Disconnecting"] = "در حال قطع اتصال…",
            ["Main.DeviceActivating"] =
                "در حال فعال‌سازی امن این دستگاه؛ ورود به حساب لازم نیست…",
            ["Main.DeviceReadyGettingId"] = "دستگاه آماده است؛ در حال دریافت شناسه ۹رقمی…",
            ["Main.RetryActivationSuffix"] = " برای تلاش دوباره «فعال‌سازی» را بزنید.",
            ["Main.IdentityExpiredRelogin"] =
                "نشست Calsaza ID منقضی شد؛ ورود را دوباره انجام دهید.",
            ["Main.IdentitySignedOutCoreActive"] =
                "از Calsaza ID خارج شدید؛ اتصال بدون حساب همچنان فعال است.",
            ["Main.LoginCode"] =
                "کد ورود Calsaza ID: {0} — همین کد را در مرورگر تأیید کنید.",
            ["Main.IdentityVerification"] = "تأیید هویت",
            ["Main.IdentityLoginCancelled"] = "ورود Calsaza ID لغو شد.",
            ["Main.IdentitySignedInAccessible"] =
                "واردشده با حساب {0}؛ همگام‌سازی فعال",
            ["Main.IdentityOptionalAccessible"] =
                "ورود اختیاری برای همگام‌سازی دستگاه‌ها",
            ["Main.ViewAndControl"] = "مشاهده و کنترل",
            ["Main.ViewOnly"] = "فقط مشاهده",
            ["Main.GuestNoAccount"] = "مهمان بدون حساب",
            ["Main.AccountFreeActive"] =
                "اتصال بدون حساب فعال است؛ Calsaza ID فقط شناسه‌ها را همگام می‌کند.",
            ["Main.AccountFreeReady"] = "بدون حساب آماده",
            ["Main.IdentityActive"] = "Calsaza ID فعال",
            ["Main.SyncedIds"] = "Calsaza ID فعال • {0} شناسه همگام",
            ["Main.IdentityExpiredCoreContinues"] =
                "نشست Calsaza ID منقضی شد؛ اتصال بدون حساب ادامه دارد.",
            ["Main.SyncUnavailable"] = "اتصال فعال • همگام‌سازی موقتاً در دسترس نیست",
            ["Main.DeviceNotReadyRetrying"] =
                "هویت امن دستگاه هنوز آماده نیست؛ در حال تلاش دوباره…",
            ["Main.Receiving"] = "در حال دریافت…",
            ["Main.RegisteringPresence"] =
                "در حال ثبت حضور امن این دستگاه…",
            ["Main.DeviceSessionUnavailable"] =
                "نشست امن دستگاه در دسترس نیست.",
            ["Main.ReadyShareTrusted"] =
                "آماده اتصال؛ شناسه را فقط برای فرد مورد اعتماد بفرستید.",
            ["Main.VerifiedRequest"] =
                "درخواست تأییدشده با Calsaza ID از {0}؛ تأیید شما لازم است.",
            ["Main.GuestRequest"] = "درخواست مهمان از {0}؛ تأیید شما لازم است.",
            ["Main.ReadyPreviousRejected"] =
                "آماده اتصال؛ درخواست قبلی رد شد و شناسه همچنان معتبر است.",
            ["Main.RefreshingDeviceId"] =
                "شناسه دستگاه در حال تازه‌سازی است…",
            ["Main.RequestAcceptedEncrypting"] =
                "درخواست {0} پذیرفته شد؛ در حال ساخت کانال رمز‌شده…",
            ["Main.SessionEndedRefreshing"] =
                "جلسه پایان یافت؛ در حال ساخت شناسه تازه برای اتصال بعدی…",
            ["Main.ServerUnavailableRetrying"] =
                "سرور وزین ریموت موقتاً در دسترس نیست؛ تلاش دوباره…",
            ["Main.CreatingFreshId"] = "در حال ساخت شناسه تازه…",
            ["Main.DeviceIdDisabled"] = "شناسه این دستگاه غیرفعال شد.",
            ["Main.IdentityExpiredHostingContinues"] =
                "نشست Calsaza ID منقضی شد؛ میزبانی بدون حساب ادامه دارد.",
            ["Main.RefreshingSecureSession"] =
                "نشست امن دستگاه تازه‌سازی می‌شود…",
            ["Main.DeviceNotReadyWait"] =
                "هویت امن دستگاه هنوز آماده نیست؛ چند لحظه دیگر دوباره تلاش کنید.",
            ["Main.DestinationMustBeNineDigits"] =
                "شناسه مقصد باید دقیقاً ۹ رقم باشد.",
            ["Main.InvalidNameOrReason"] =
                "نام دستگاه یا دلیل اتصال معتبر نیست.",
            ["Main.SendingGuestRequest"] =
                "در حال ارسال درخواست مهمان به رایانه مقصد…",
            ["Main.SendingVerifiedRequest"] =
                "در حال ارسال درخواست تأییدشده با Calsaza ID…",
            ["Main.WaitingForResponse"] = "در انتظار پاسخ {0}…",
            ["Main.ConnectionRequestExpired"] =
                "درخواست اتصال منقضی شد؛ شناسه مقصد را دوباره دریافت کنید.",
            ["Main.DestinationRejected"] =
                "رایانه مقصد درخواست را نپذیرفت.",
            ["Main.ServerKeyMismatch"] =
                "پاسخ سرور با کلید اتصال این دستگاه تطابق ندارد.",
            ["Main.EstablishingE2E"] =
                "در حال برقراری کانال رمز‌شده سرتاسری…",
            ["Main.SessionEnded"] = "جلسه پایان یافت.",
            ["Main.ConnectionDisconnected"] = "اتصال قطع شد.",
            ["Main.InvalidatingPreviousId"] =
                "در حال باطل‌کردن کد قبلی…",
            ["Main.SettingsSavedReconnect"] =
                "تنظیمات ذخیره شد؛ در حال اتصال دوباره…",
            ["Main.HostApprovalRequired"] =
                "تأیید میزبان الزامی است",
            ["Main.SessionInactive"] = "جلسه دیگر فعال نیست.",
            ["Main.HostWindowClosed"] = "پنجره میزبان بسته شد.",
            ["Main.LocalDisconnect"] =
                "اتصال با درخواست محلی قطع شد.",
            ["Main.WaitingFirstFrame"] = "در انتظار اولین تصویر…",
            ["Main.FrameSaved"] = "تصویر {0} در {1} ذخیره شد ({2} × {3}).",
            ["Main.RequestRejected"] = "درخواست رد شد.",
            ["Main.CodeCopied"] = "کد کپی شد؛ فقط برای فرد مورد اعتماد ارسال کنید.",
            ["Main.ClipboardUnavailable"] =
                "Clipboard در دسترس نیست؛ کد را دستی منتقل کنید.",
            ["Main.Ready"] = "آماده اتصال",
            ["Main.RequestMarker"] = "درخواست",
            ["Main.ServerMarker"] = "سرور",
            ["Main.ActiveSession"] = "جلسه فعال",
            ["Main.Retrying"] = "تلاش مجدد",
            ["Main.Refresh"] = "تازه‌سازی",
            ["Main.Activate"] = "فعال‌سازی",
            ["Main.Connecting"] = "در حال اتصال",
            ["Main.Disabled"] = "غیرفعال",
            ["Options.Title"] =
                "گزینه‌های اتصال — TorteTec",
            ["Options.BeforeConnecting"] = "پیش از اتصال",
            ["Options.Description"] =
                "این اطلاعات برای تأیید هویت و هدف اتصال به رایانه مقصد نمایش داده می‌شود.",
            ["Options.YourName"] = "نام شما",
            ["Options.OperatorAccessible"] = "نام اپراتور",
            ["Options.Reason"] = "دلیل اتصال",
            ["Options.RequestControl"] =
                "درخواست کنترل ماوس و صفحه‌کلید",
            ["Options.ControlAccessible"] =
                "میزبان پیش از فعال شدن کنترل باید این دسترسی را تأیید کند.",
            ["Options.HostCanLimit"] =
                "رایانه مقصد همیشه می‌تواند درخواست را رد کند یا فقط اجازه مشاهده بدهد.",
            ["Options.Continue"] = "ادامه اتصال",
            ["Options.NameValidation"] = "نام شما باید بین ۱ تا ۸۰ کاراکتر باشد.",
            ["Options.ReasonValidation"] =
                "دلیل اتصال باید بین ۱ تا ۲۴۰ کاراکتر باشد.",
            ["Options.DefaultOperator"] = "اپراتور وزین",
            ["Consent.Title"] = "اجازه اتصال — TorteTec",
            ["Consent.Heading"] =
                "یک نفر می‌خواهد به رایانه شما متصل شود",
            ["Consent.Operator"] = "اپراتور",
            ["Consent.GuestNoAccount"] = "مهمان بدون حساب",
            ["Consent.IdentityDevice"] = "Calsaza ID / دستگاه",
            ["Consent.GuestDeviceId"] = "شناسه دستگاه مهمان",
            ["Consent.Unverified"] = "تأییدنشده",
            ["Consent.Reason"] = "دلیل اتصال",
            ["Consent.Warning"] =
                "فقط وقتی این شخص و دلیل درخواست را می‌شناسید اجازه دهید. اتصال همیشه با نشانگر قرمز قابل قطع است.",
            ["Consent.AllowView"] = "اجازه مشاهده صفحه",
            ["Consent.AllowControl"] =
                "اجازه کنترل ماوس و صفحه‌کلید",
            ["Consent.Deny"] = "رد درخواست",
            ["Consent.Allow"] = "اجازه اتصال",
            ["Consent.RejectedMessage"] = "درخواست توسط کاربر میزبان رد شد.",
            ["Consent.AllowedMessage"] =
                "اتصال برای یک ساعت یا تا زمان قطع محلی مجاز است.",
            ["Consent.ViewPermissionMissing"] =
                "مجوز مشاهدهٔ صفحه تأیید نشد.",
            ["Settings.Title"] = "تنظیمات — TorteTec",
            ["Settings.Heading"] = "تنظیمات اتصال",
            ["Settings.Description"] =
                "آدرس سرور Relay امن وزین ریموت را وارد کنید.",
            ["Settings.RelayAddress"] = "آدرس Relay",
            ["Settings.RelayAccessible"] = "آدرس سرور Relay",
            ["Settings.RelayHint"] =
                "برای اینترنت از wss:// استفاده کنید. ws:// فقط برای localhost در محیط توسعه پذیرفته می‌شود.",
            ["Settings.Save"] = "ذخیره تنظیمات",
            ["Overlay.Title"] =
                "TorteTec — اتصال فعال",
            ["Overlay.StopNow"] = "قطع فوری",
            ["Overlay.Active"] =
                "اتصال TorteTec با {0} فعال است — {1}",
            ["Overlay.ViewControlActive"] =
                "مشاهده و کنترل فعال است",
            ["Overlay.ViewOnlyActive"] = "فقط مشاهده فعال است",
            ["Session.NoImage"] = "هنوز تصویری دریافت نشده است",
            ["Session.HostConnectingRelay"] =
                "در حال اتصال به Relay امن…",
            ["Session.HostWaitingViewer"] =
                "در انتظار اتصال اپراتور…",
            ["Session.HostEncryptedWaitingIntro"] =
                "کانال رمز‌شده برقرار شد؛ منتظر معرفی اپراتور…",
            ["Session.ConnectionRejected"] =
                "درخواست اتصال رد شد.",
            ["Session.HostActive"] =
                "اتصال فعال است؛ نشانگر قرمز روی رایانهٔ میزبان باقی می‌ماند.",
            ["Session.CaptureRetry"] =
                "خطای موقت ثبت تصویر؛ تلاش دوباره…",
            ["Session.ViewerBuildingChannel"] =
                "در حال ساخت کانال رمز‌شده…",
            ["Session.ViewerWaitingApproval"] =
                "در انتظار تأیید کاربر میزبان…",
            ["Session.HostRejected"] = "میزبان درخواست را نپذیرفت.",
            ["Session.ActiveViewControl"] =
                "اتصال فعال: مشاهده و کنترل تأیید شده است.",
            ["Session.ActiveViewOnly"] =
                "اتصال فعال: فقط مشاهده تأیید شده است.",
            ["Session.EndedByHost"] = "جلسه توسط میزبان پایان یافت.",
            ["Session.TimeExpired"] =
                "زمان مجاز جلسه به پایان رسید.",
            ["Identity.CreatingRequest"] =
                "در حال ساخت درخواست امن Calsaza ID…",
            ["Identity.InvalidServerResponse"] =
                "سرور هویت پاسخ نامعتبر داد.",
            ["Identity.OpenBrowser"] =
                "مرورگر را باز کنید و کد برنامه را تأیید کنید.",
            ["Identity.SignedIn"] = "با حساب {0} وارد شدید.",
            ["Identity.Denied"] = "ورود توسط کاربر رد شد.",
            ["Identity.CodeExpired"] =
                "کد ورود منقضی شد؛ دوباره تلاش کنید.",
            ["Identity.NotCompleted"] = "ورود Calsaza ID تکمیل نشد.",
            ["Identity.CodeExpiredCalsaza"] =
                "کد ورود Calsaza ID منقضی شد.",
            ["Identity.InvalidToken"] =
                "توکن هویت دریافت‌شده معتبر نیست.",
            ["Validation.IdentityHttps"] =
                "آدرس سرور هویت باید HTTPS معتبر باشد.",
            ["Validation.RelayScheme"] =
                "آدرس Relay باید با ws:// یا wss:// شروع شود.",
            ["Validation.RelayTls"] =
                "ارتباط بدون TLS فقط برای Relay محلی توسعه مجاز است.",
            ["Validation.RelayQuery"] =
                "آدرس Relay نباید Query یا Fragment داشته باشد.",
            ["Validation.DeviceHttps"] =
                "سرویس دستگاه باید HTTPS باشد.",
            ["Validation.DeviceInvalidResponse"] =
                "سرور دستگاه پاسخ نامعتبر داد.",
            ["Validation.DeviceInvalidSession"] =
                "نشست دستگاه دریافت‌شده معتبر نیست.",
            ["Validation.ServerTooLarge"] =
                "پاسخ سرور بیش از حد بزرگ است.",
            ["Validation.ServerEmpty"] = "پاسخ سرور خالی است.",
            ["Error.Cryptography"] =
                "احراز رمزنگاری ناموفق بود؛ کلید اتصال را بررسی کنید.",
            ["Error.DeviceCode"] =
                "کد دستگاه باید دقیقاً ۹ رقم باشد.",
            ["Error.Timeout"] =
                "مهلت پاسخ‌گویی سرور یا دستگاه مقابل تمام شد؛ دوباره تلاش کنید.",
            ["Error.HostNotFound"] = "دستگاهی با این کد آنلاین نیست.",
            ["Error.RequestRejected"] =
                "درخواست اتصال توسط دستگاه مقابل رد شد.",
            ["Error.RequestExpired"] =
                "مهلت تأیید درخواست اتصال تمام شد.",
            ["Error.RateLimited"] =
                "تعداد تلاش‌ها زیاد است؛ کمی بعد دوباره امتحان کنید.",
            ["Error.Broker"] =
                "سرور وزین ریموت درخواست را نپذیرفت.",
            ["Error.Http"] =
                "ارتباط امن با سرور وزین ریموت برقرار نشد.",
            ["Error.Protocol"] =
                "طرف مقابل پیام معتبر TorteTec ارسال نکرد.",
            ["Error.WebSocket"] =
                "ارتباط با Relay یا طرف مقابل قطع شد.",
            ["Error.Capture"] = "ثبت تصویر ویندوز ناموفق بود.",
            ["Error.Win32"] =
                "ویندوز اجازه کنترل این پنجره را نداد؛ برنامه‌های مدیر و UAC قابل کنترل نیستند.",
            ["Error.SafeStop"] =
                "جلسه به‌دلیل یک خطای ایمن متوقف شد.",
            ["Error.LanguageChange"] =
                "تنظیم زبان ذخیره یا اعمال نشد."
        };

    /// <summary>
    /// Built the same way as Persian: a copy of English with Russian overrides. Keys not listed,
    /// such as the application title and brand name, keep their English text. The synced-IDs entry
    /// places the count after a colon and has no plural marker, so one wording serves every count.
    /// </summary>
    private static readonly Dictionary<string, string> Russian =
        new(English, StringComparer.Ordinal)
        {
            ["App.AlreadyRunning"] = "TorteTec уже запущен.",
            ["Language.Label"] = "Язык",
            ["Language.English"] = "Английский",
            ["Language.Russian"] = "Русский",
            ["Language.Persian"] = "Персидский",
            ["Common.Unknown"] = "Неизвестно",
            ["Common.Cancel"] = "Отмена",
            ["Common.TechnicalSupport"] = "Техническая поддержка",
            ["Main.HostCodeLoading"] = "Получение защищённого ID…",
            ["Main.DeviceIdentityBuilding"] =
                "Создание защищённой идентификации устройства…",
            ["Main.NewCode"] = "Новый ID",
            ["Main.Stop"] = "Остановить",
            ["Main.CopyCode"] = "Копировать ID",
            ["Main.ViewerInitial"] =
                "Введите 9-значный ID другого компьютера. Вход не требуется.",
            ["Main.SecureConnect"] = "Безопасное подключение",
            ["Main.ConnectionOptions"] = "Параметры подключения",
            ["Main.Disconnect"] = "Отключиться",
            ["Main.ViewOnlyHostApproval"] = "Только просмотр • Требуется подтверждение хоста",
            ["Main.Settings"] = "Настройки",
            ["Main.SignIn"] = "Войти с Calsaza ID",
            ["Main.SignOut"] = "Выйти из Calsaza ID",
            ["Main.SigningIn"] = "Выполняется вход…",
            ["Main.Preparing"] = "Подготовка",
            ["Main.EstablishingEncrypted"] = "Установка зашифрованного соединения…",
            ["Main.BrandSubtitle"] = "TorteTec • Независимое ядро",
            ["Main.ThisDevice"] = "Это устройство",
            ["Main.ThisDeviceDescription"] =
                "Короткий ID только находит устройство. Ключ шифрования создаётся отдельно, а подключение подтверждается на этом компьютере.",
            ["Main.ThisDeviceId"] = "9-значный ID этого устройства",
            ["Main.LocatorDescription"] =
                "9-значный ID — только адрес. Секрет ECDH создаётся между устройствами и недоступен Relay.",
            ["Main.ConnectOther"] = "Подключиться к устройству",
            ["Main.ConnectOtherDescription"] =
                "Введите 9-значный ID. Учётная запись не нужна; подключение подтверждается на удалённом устройстве.",
            ["Main.DestinationId"] = "ID удалённого устройства",
            ["Main.ControlSecurityDescription"] =
                "Управление мышью и клавиатурой включается только после отдельного подтверждения.",
            ["Main.EndToEndEncryption"] = "Сквозное шифрование",
            ["Main.ExplicitHostApproval"] = "Явное подтверждение хоста",
            ["Main.InstantDisconnect"] = "Мгновенное отключение",
            ["Main.RemoteSession"] = "Удалённый сеанс Calsaza",
            ["Main.DisablingId"] = "Отключение ID…",
            ["Main.Disconnecting"] = "Отключение…",
            ["Main.DeviceActivating"] =
                "Безопасная активация устройства. Учётная запись не требуется…",
            ["Main.DeviceReadyGettingId"] = "Устройство готово. Получение 9-значного ID…",
            ["Main.RetryActivationSuffix"] = " Нажмите «Активировать», чтобы повторить.",
            ["Main.IdentityExpiredRelogin"] = "Сеанс Calsaza ID истёк. Войдите снова.",
            ["Main.IdentitySignedOutCoreActive"] =
                "Вы вышли из Calsaza ID. Подключения без учётной записи остаются активными.",
            ["Main.LoginCode"] =
                "Код входа Calsaza ID: {0} — подтвердите этот же код в браузере.",
            ["Main.IdentityVerification"] = "Проверка личности",
            ["Main.IdentityLoginCancelled"] = "Вход в Calsaza ID отменён.",
            ["Main.IdentitySignedInAccessible"] =
                "Выполнен вход как {0}; синхронизация активна",
            ["Main.IdentityOptionalAccessible"] = "Необязательный вход для синхронизации устройств",
            ["Main.ViewAndControl"] = "Просмотр и управление",
            ["Main.ViewOnly"] = "Только просмотр",
            ["Main.GuestNoAccount"] = "Гость без учётной записи",
            ["Main.AccountFreeActive"] =
                "Подключение без учётной записи активно. Calsaza ID только синхронизирует ID устройств.",
            ["Main.AccountFreeReady"] = "Готово без учётной записи",
            ["Main.IdentityActive"] = "Calsaza ID активен",
            ["Main.SyncedIds"] = "Calsaza ID активен • синхронизировано ID: {0}",
            ["Main.IdentityExpiredCoreContinues"] =
                "Сеанс Calsaza ID истёк. Подключение без учётной записи продолжается.",
            ["Main.SyncUnavailable"] = "Подключено • Синхронизация временно недоступна",
            ["Main.DeviceNotReadyRetrying"] =
                "Защищённая идентификация устройства ещё не готова. Повторная попытка…",
            ["Main.Receiving"] = "Получение…",
            ["Main.RegisteringPresence"] =
                "Безопасная регистрация устройства…",
            ["Main.DeviceSessionUnavailable"] =
                "Защищённый сеанс устройства недоступен.",
            ["Main.ReadyShareTrusted"] =
                "Готово к подключению. Передавайте ID только доверенному человеку.",
            ["Main.VerifiedRequest"] =
                "Подтверждённый запрос Calsaza ID от {0}. Требуется ваше разрешение.",
            ["Main.GuestRequest"] = "Гостевой запрос от {0}. Требуется ваше разрешение.",
            ["Main.ReadyPreviousRejected"] =
                "Готово к подключению. Предыдущий запрос отклонён, ID остаётся действительным.",
            ["Main.RefreshingDeviceId"] = "Обновление ID устройства…",
            ["Main.RequestAcceptedEncrypting"] =
                "Запрос от {0} принят. Создание зашифрованного канала…",
            ["Main.SessionEndedRefreshing"] =
                "Сеанс завершён. Создание нового ID для следующего подключения…",
            ["Main.ServerUnavailableRetrying"] =
                "Сервер TorteTec временно недоступен. Повторная попытка…",
            ["Main.CreatingFreshId"] = "Создание нового ID…",
            ["Main.DeviceIdDisabled"] = "ID этого устройства отключён.",
            ["Main.IdentityExpiredHostingContinues"] =
                "Сеанс Calsaza ID истёк. Хост продолжает работать без учётной записи.",
            ["Main.RefreshingSecureSession"] =
                "Обновление защищённого сеанса устройства…",
            ["Main.DeviceNotReadyWait"] =
                "Защищённая идентификация устройства ещё не готова. Подождите и повторите.",
            ["Main.DestinationMustBeNineDigits"] =
                "ID назначения должен содержать ровно 9 цифр.",
            ["Main.InvalidNameOrReason"] =
                "Недопустимое имя устройства или причина подключения.",
            ["Main.SendingGuestRequest"] =
                "Отправка гостевого запроса удалённому компьютеру…",
            ["Main.SendingVerifiedRequest"] =
                "Отправка подтверждённого запроса Calsaza ID…",
            ["Main.WaitingForResponse"] = "Ожидание ответа от {0}…",
            ["Main.ConnectionRequestExpired"] =
                "Срок запроса истёк. Получите ID удалённого компьютера снова.",
            ["Main.DestinationRejected"] = "Удалённый компьютер не принял запрос.",
            ["Main.ServerKeyMismatch"] =
                "Ответ сервера не соответствует ключу подключения этого устройства.",
            ["Main.EstablishingE2E"] =
                "Установка канала со сквозным шифрованием…",
            ["Main.SessionEnded"] = "Сеанс завершён.",
            ["Main.ConnectionDisconnected"] = "Соединение разорвано.",
            ["Main.InvalidatingPreviousId"] = "Аннулирование предыдущего ID…",
            ["Main.SettingsSavedReconnect"] =
                "Настройки сохранены. Повторное подключение…",
            ["Main.HostApprovalRequired"] =
                "Требуется подтверждение хоста",
            ["Main.SessionInactive"] = "Сеанс больше не активен.",
            ["Main.HostWindowClosed"] = "Окно хоста закрыто.",
            ["Main.LocalDisconnect"] = "Подключение остановлено локально.",
            ["Main.WaitingFirstFrame"] = "Ожидание первого изображения…",
            ["Main.FrameSaved"] = "Изображение {0} сохранено в {1} ({2} × {3}).",
            ["Main.RequestRejected"] = "Запрос отклонён.",
            ["Main.CodeCopied"] = "ID скопирован. Отправляйте его только доверенному человеку.",
            ["Main.ClipboardUnavailable"] =
                "Буфер обмена недоступен. Передайте ID вручную.",
            ["Main.Ready"] = "Готово к подключению",
            ["Main.RequestMarker"] = "запрос",
            ["Main.ServerMarker"] = "сервер",
            ["Main.ActiveSession"] = "Активный сеанс",
            ["Main.Retrying"] = "Повторная попытка",
            ["Main.Refresh"] = "Обновить",
            ["Main.Activate"] = "Активировать",
            ["Main.Connecting"] = "Подключение",
            ["Main.Disabled"] = "Отключено",
            ["Options.Title"] =
                "Параметры подключения — TorteTec",
            ["Options.BeforeConnecting"] = "Перед подключением",
            ["Options.Description"] =
                "Эти сведения будут показаны удалённому компьютеру для подтверждения личности и цели подключения.",
            ["Options.YourName"] = "Ваше имя",
            ["Options.OperatorAccessible"] = "Имя оператора",
            ["Options.Reason"] = "Причина подключения",
            ["Options.RequestControl"] =
                "Запросить управление мышью и клавиатурой",
            ["Options.ControlAccessible"] =
                "Хост должен подтвердить это разрешение до включения управления.",
            ["Options.HostCanLimit"] =
                "Удалённый компьютер всегда может отклонить запрос или разрешить только просмотр.",
            ["Options.Continue"] = "Продолжить",
            ["Options.NameValidation"] = "Имя должно содержать от 1 до 80 символов.",
            ["Options.ReasonValidation"] =
                "Причина должна содержать от 1 до 240 символов.",
            ["Options.DefaultOperator"] = "Оператор Calsaza",
            ["Consent.Title"] = "Разрешить подключение — TorteTec",
            ["Consent.Heading"] =
                "Кто-то хочет подключиться к вашему компьютеру",
            ["Consent.Operator"] = "Оператор",
            ["Consent.GuestNoAccount"] = "Гость без учётной записи",
            ["Consent.IdentityDevice"] = "Calsaza ID / устройство",
            ["Consent.GuestDeviceId"] = "ID гостевого устройства",
            ["Consent.Unverified"] = "Не подтверждено",
            ["Consent.Reason"] = "Причина подключения",
            ["Consent.Warning"] =
                "Разрешайте подключение, только если знаете этого человека и причину. Соединение всегда можно остановить красным индикатором.",
            ["Consent.AllowView"] = "Разрешить просмотр экрана",
            ["Consent.AllowControl"] =
                "Разрешить управление мышью и клавиатурой",
            ["Consent.Deny"] = "Отклонить запрос",
            ["Consent.Allow"] = "Разрешить подключение",
            ["Consent.RejectedMessage"] = "Хост отклонил запрос.",
            ["Consent.AllowedMessage"] =
                "Подключение разрешено на один час или до локального отключения.",
            ["Consent.ViewPermissionMissing"] =
                "Разрешение на просмотр экрана не подтверждено.",
            ["Settings.Title"] = "Настройки — TorteTec",
            ["Settings.Heading"] = "Настройки подключения",
            ["Settings.Description"] =
                "Введите адрес защищённого Relay-сервера TorteTec.",
            ["Settings.RelayAddress"] = "Адрес Relay",
            ["Settings.RelayAccessible"] = "Адрес Relay-сервера",
            ["Settings.RelayHint"] =
                "В интернете используйте wss://. ws:// разрешён только для localhost при разработке.",
            ["Settings.Save"] = "Сохранить настройки",
            ["Overlay.Title"] =
                "TorteTec — Активное подключение",
            ["Overlay.StopNow"] = "Остановить",
            ["Overlay.Active"] =
                "TorteTec подключён к {0} — {1}",
            ["Overlay.ViewControlActive"] =
                "просмотр и управление активны",
            ["Overlay.ViewOnlyActive"] = "активен только просмотр",
            ["Session.NoImage"] = "Изображение ещё не получено",
            ["Session.HostConnectingRelay"] =
                "Подключение к защищённому Relay…",
            ["Session.HostWaitingViewer"] = "Ожидание подключения оператора…",
            ["Session.HostEncryptedWaitingIntro"] =
                "Зашифрованный канал создан. Ожидание данных оператора…",
            ["Session.ConnectionRejected"] = "Запрос на подключение отклонён.",
            ["Session.HostActive"] =
                "Подключение активно. Красный индикатор остаётся на компьютере хоста.",
            ["Session.CaptureRetry"] =
                "Временная ошибка захвата экрана. Повторная попытка…",
            ["Session.ViewerBuildingChannel"] =
                "Создание зашифрованного канала…",
            ["Session.ViewerWaitingApproval"] = "Ожидание подтверждения хоста…",
            ["Session.HostRejected"] = "Хост не принял запрос.",
            ["Session.ActiveViewControl"] =
                "Подключено: просмотр и управление разрешены.",
            ["Session.ActiveViewOnly"] =
                "Подключено: разрешён только просмотр.",
            ["Session.EndedByHost"] = "Хост завершил сеанс.",
            ["Session.TimeExpired"] =
                "Разрешённое время сеанса истекло.",
            ["Identity.CreatingRequest"] =
                "Создание защищённого запроса Calsaza ID…",
            ["Identity.InvalidServerResponse"] =
                "Сервер идентификации вернул неверный ответ.",
            ["Identity.OpenBrowser"] =
                "Откройте браузер и подтвердите код приложения.",
            ["Identity.SignedIn"] = "Выполнен вход как {0}.",
            ["Identity.Denied"] = "Вход отклонён пользователем.",
            ["Identity.CodeExpired"] =
                "Срок кода входа истёк. Повторите попытку.",
            ["Identity.NotCompleted"] = "Вход в Calsaza ID не завершён.",
            ["Identity.CodeExpiredCalsaza"] =
                "Срок кода входа Calsaza ID истёк.",
            ["Identity.InvalidToken"] =
                "Получен недействительный токен идентификации.",
            ["Validation.IdentityHttps"] =
                "Адрес сервера идентификации должен быть корректным HTTPS URL.",
            ["Validation.RelayScheme"] =
                "Адрес Relay должен начинаться с ws:// или wss://.",
            ["Validation.RelayTls"] =
                "Соединение без TLS разрешено только для локального Relay при разработке.",
            ["Validation.RelayQuery"] =
                "Адрес Relay не может содержать строку запроса или фрагмент.",
            ["Validation.DeviceHttps"] =
                "Служба устройства должна использовать HTTPS.",
            ["Validation.DeviceInvalidResponse"] =
                "Сервер устройства вернул неверный ответ.",
            ["Validation.DeviceInvalidSession"] =
                "Получен недействительный сеанс устройства.",
            ["Validation.ServerTooLarge"] = "Ответ сервера слишком большой.",
            ["Validation.ServerEmpty"] = "Ответ сервера пуст.",
            ["Error.Cryptography"] =
                "Ошибка проверки шифрования. Проверьте ключ подключения.",
            ["Error.DeviceCode"] =
                "ID устройства должен содержать ровно 9 цифр.",
            ["Error.Timeout"] =
                "Сервер или другое устройство не ответили вовремя. Повторите попытку.",
            ["Error.HostNotFound"] = "Устройство с таким ID не подключено к сети.",
            ["Error.RequestRejected"] =
                "Другое устройство отклонило запрос на подключение.",
            ["Error.RequestExpired"] = "Время подтверждения запроса истекло.",
            ["Error.RateLimited"] =
                "Слишком много попыток. Подождите и повторите.",
            ["Error.Broker"] = "Сервер TorteTec не принял запрос.",
            ["Error.Http"] =
                "Не удалось установить защищённое соединение с сервером TorteTec.",
            ["Error.Protocol"] =
                "Другая сторона отправила недопустимое сообщение TorteTec.",
            ["Error.WebSocket"] =
                "Связь с Relay или другим устройством прервана.",
            ["Error.Capture"] = "Не удалось захватить экран Windows.",
            ["Error.Win32"] =
                "Windows запретила управление этим окном. Приложения администратора и UAC недоступны для управления.",
            ["Error.SafeStop"] =
                "Сеанс остановлен из-за защищённой ошибки.",
            ["Error.LanguageChange"] =
                "Не удалось сохранить или применить язык."
        };

    /// <summary>
    /// Starts as "en" so that Locale, T, F and the layout properties work before Initialize runs.
    /// Values set through DetectLocale and SaveLocale are always one of "en", "fa" or "ru".
    /// CatalogFor and CurrentCulture treat any other value as English.
    /// </summary>
    private static string _locale = "en";
}

/// <summary>
/// One entry of the language picker: the code SaveLocale takes and its name in the current
/// language.
/// </summary>
internal sealed record LanguageChoice(string Code, string Name);
