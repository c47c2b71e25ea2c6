/*
 * The start: `TorteTec <command>`. It loads the interface text first, reads the settings from the
 * environment (TORTETEC_BROKER_URL, TORTETEC_IDENTITY_URL, TORTETEC_RELAY_URL,
 * TORTETEC_DEVICE_TOKEN), and runs one command: `language` saves the interface language, `signin`
 * signs in with Calsaza ID and lists the synchronized devices, `host` makes this device reachable
 * under a 9-digit ID and answers requests, and `connect` reaches another device by its ID or its
 * pairing code and shows its screen. Every line printed comes from the catalog; a failure ends
 * with the catalog's error text and exit code 1. Ctrl+C cancels.
 */
using System.Drawing.Imaging;
using System.Net.WebSockets;
using System.Security.Cryptography;
using TorteTec.Protocol;

namespace TorteTec.Windows;

/// <summary>
/// Main ties Ctrl+C to one cancellation source and passes the console streams to RunAsync. RunAsync
/// picks a command from the first argument and turns known exceptions into catalog text through
/// ErrorText. `host` registers with the broker, polls for requests, asks y/n for each one, and
/// accepts with a derived pairing id or rejects; when the user cancels, it unregisters. `connect`
/// takes either a pairing code straight to the relay, or a nine-digit ID that goes through a broker
/// request polled until it is decided. Environment settings are read only by the commands that need
/// them.
/// </summary>
internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        I18n.Initialize();
        using var cancellation = new CancellationTokenSource();
        Console.CancelKeyPress += (_, eventArgs) =>
        {
            // Cancelling the event keeps the process alive, so the running command sees the token
            // and can run its own cleanup, such as the host unregistering.
            eventArgs.Cancel = true;
            cancellation.Cancel();
        };
        // Every command runs against these readers and writers, not Console directly, so the same
        // path works with any streams.
        return await RunAsync(args, Console.In, Console.Out, Console.Error, cancellation.Token).ConfigureAwait(false);
    }

    internal static async Task<int> RunAsync(
        string[] args,
        TextReader input,
        TextWriter output,
        TextWriter error,
        CancellationToken cancellationToken)
    {
        try
        {
            // With no arguments FirstOrDefault gives null and falls to Usage, and `connect`
            // without a target falls there as well.
            return args.FirstOrDefault() switch
            {
                "language" => Language(args, output),
                "signin" => await SignInCommandAsync(output, cancellationToken).ConfigureAwait(false),
                "host" => await HostAsync(args, input, output, cancellationToken).ConfigureAwait(false),
                "connect" when args.Length > 1 => await ConnectAsync(args, input, output, cancellationToken).ConfigureAwait(false),
                _ => Usage(output, error)
            };
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // A cancel by the local user counts as a normal end with exit code 0. A cancellation
            // from some other token fails the filter and reaches ErrorText as Error.Timeout.
            output.WriteLine(I18n.T("Main.LocalDisconnect"));
            return 0;
        }
        catch (Exception exception) when (ErrorText(exception) is { } text)
        {
            // This is reached only when ErrorText maps the exception. Anything it returns null for
            // escapes RunAsync unhandled.
            error.WriteLine(text);
            return 1;
        }
    }

    /// <summary>
    /// Order matters: the two specific broker error codes must come before the general
    /// CalsazaBrokerException arm. An OperationCanceledException gets here only when the user did
    /// not cancel.
    /// </summary>
    private static string? ErrorText(Exception exception) => exception switch
    {
        CalsazaBrokerException { Error: "host_not_found" } => I18n.T("Error.HostNotFound"),
        CalsazaBrokerException { Error: "rate_limited" } => I18n.T("Error.RateLimited"),
        CalsazaBrokerException => I18n.T("Error.Broker"),
        HttpRequestException => I18n.T("Error.Http"),
        ProtocolException => I18n.T("Error.Protocol"),
        CryptographicException => I18n.T("Error.Cryptography"),
        WebSocketException => I18n.T("Error.WebSocket"),
        TimeoutException or OperationCanceledException => I18n.T("Error.Timeout"),
        // Settings and the identity client's checks carry catalog text already.
        ArgumentException => exception.Message,
        _ => null
    };

    /// <summary>
    /// A run without a command shows the commands and the languages, the current one marked.
    /// </summary>
    private static int Usage(TextWriter output, TextWriter error)
    {
        // The usage text goes to error and the language list goes to output. The result is 1, so a
        // run without a valid command counts as a failure.
        error.WriteLine("TorteTec language [en|ru|fa] | signin | host [--signin] | " +
                        "connect <ID | pairing code> --reason TEXT [--name NAME] [--control] [--signin]");
        // A one-element array skips SaveLocale, so only the list is printed.
        Language(["language"], output);
        return 1;
    }

    private static int Language(string[] args, TextWriter output)
    {
        if (args.Length > 1)
        {
            // A second argument is saved before the list prints. Without one, the command only
            // lists the languages.
            I18n.SaveLocale(args[1]);
        }

        output.WriteLine(I18n.T("Language.Label"));
        foreach (var choice in I18n.LanguageChoices())
        {
            // The current locale gets "*" and every other choice a space, so the codes line up.
            // For example, a current code of en prints as "* en" followed by two spaces and its
            // name.
            output.WriteLine($"{(choice.Code == I18n.Locale ? "*" : " ")} {choice.Code}  {choice.Name}");
        }

        return 0;
    }

    private static async Task<int> SignInCommandAsync(TextWriter output, CancellationToken cancellationToken)
    {
        // The identity is loaded, or its key file created on first run, before the broker client,
        // because the broker signs device requests with it.
        using var identity = LocalDeviceIdentity.LoadOrCreate();
        using var broker = CreateBroker(identity);
        // Sign-in comes first, so the address book request goes out with the account token already
        // set.
        await SignInAsync(broker, output, cancellationToken).ConfigureAwait(false);
        var addressBook = await broker.GetAddressBookAsync(cancellationToken).ConfigureAwait(false);
        output.WriteLine(I18n.F("Main.SyncedIds", addressBook.Entries.Length));
        foreach (var entry in addressBook.Entries)
        {
            // FormatDeviceCode groups nine-digit IDs, and the last-connected time is shown in
            // local time with the short "g" pattern.
            output.WriteLine($"  {FormatDeviceCode(entry.PublicDeviceId)}  {entry.Alias}  {entry.LastConnectedAtUtc.ToLocalTime():g}");
        }

        return 0;
    }

    /// <summary>
    /// Signs in and hands the account token to the broker client, so its requests go out verified.
    /// The sign-in client's own failures carry catalog text, which is printed as it is.
    /// </summary>
    private static async Task SignInAsync(CalsazaBrokerClient broker, TextWriter output, CancellationToken cancellationToken)
    {
        // An unset variable is null, TryCreate fails, and the catalog message is thrown. This code
        // checks only that the address is absolute.
        if (!Uri.TryCreate(Environment.GetEnvironmentVariable("TORTETEC_IDENTITY_URL"), UriKind.Absolute, out var identityUri))
        {
            throw new ArgumentException(I18n.T("Validation.IdentityHttps"));
        }

        using var identityClient = new CalsazaIdentityClient(identityUri);
        CalsazaIdentitySession session;
        try
        {
            // The first callback prints the user code the person must enter. The second passes the
            // identity client's status lines straight to output.
            session = await identityClient.SignInAsync(
                prompt => output.WriteLine(I18n.F("Main.LoginCode", prompt.UserCode)),
                output.WriteLine,
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested &&
            exception is InvalidOperationException or TimeoutException or OperationCanceledException { InnerException: null })
        {
            // Wrapping as ArgumentException makes ErrorText print the sign-in client's own message
            // unchanged. A cancel by the user is not wrapped and reaches RunAsync's cancellation
            // handler.
            throw new ArgumentException(exception.Message, exception);
        }

        broker.SetAccountToken(session.AccessToken);
    }

    private static async Task<int> HostAsync(string[] args, TextReader input, TextWriter output, CancellationToken cancellationToken)
    {
        using var identity = LocalDeviceIdentity.LoadOrCreate();
        using var broker = CreateBroker(identity);
        // Without --signin the host registers with the device token alone, and no account token is
        // set.
        if (args.Contains("--signin"))
        {
            await SignInAsync(broker, output, cancellationToken).ConfigureAwait(false);
        }

        output.WriteLine(I18n.T("Main.RegisteringPresence"));
        // This one key pair lasts the whole hosting run. Its public key is registered once and is
        // used to derive the pairing code for every request accepted below.
        using var agreement = new BrokerKeyAgreement(PeerRole.Host);
        var registration = await broker.RegisterHostAsync(Environment.MachineName, agreement.PublicKey, cancellationToken)
            .ConfigureAwait(false);
        output.WriteLine($"{I18n.T("Main.ThisDeviceId")}: {FormatDeviceCode(registration.DeviceCode)}");
        output.WriteLine(I18n.T("Main.ReadyShareTrusted"));
        try
        {
            while (true)
            {
                // The delay comes before every poll, the first one included. A cancel during the
                // wait or the poll jumps to the catch below.
                await Task.Delay(TimeSpan.FromSeconds(registration.PollInterval), cancellationToken).ConfigureAwait(false);
                foreach (var request in await broker.PollHostAsync(registration.PresenceToken, cancellationToken).ConfigureAwait(false))
                {
                    // Only the identity kind "calsaza" prints the verified wording; any other kind
                    // is shown as a guest.
                    output.WriteLine(I18n.F(
                        request.ViewerIdentityKind == "calsaza" ? "Main.VerifiedRequest" : "Main.GuestRequest",
                        request.ViewerDisplayName));
                    output.WriteLine($"{I18n.T("Consent.Reason")}: {request.Reason}");
                    // The integer from the broker is read as flags, and only the control flag
                    // changes the text.
                    output.WriteLine(((SessionPermission)request.RequestedPermissions).HasFlag(SessionPermission.ControlKeyboardMouse)
                        ? I18n.T("Main.ViewAndControl")
                        : I18n.T("Main.ViewOnly"));
                    output.WriteLine($"{I18n.T("Consent.Allow")}? [y/n]");
                    // Requests are answered one at a time, so the rest of a polled batch waits
                    // behind this blocking prompt.
                    var answer = await ReadLineAsync(input, cancellationToken).ConfigureAwait(false);
                    // Only "y" or "Y" after trimming accepts. An empty line, any other text, or
                    // end of input (null) rejects.
                    if (answer?.Trim() is "y" or "Y")
                    {
                        // The viewer derives the same code from the host's public key, the same
                        // request id and the device code. The host sends its pairing id to the
                        // broker so the viewer can compare the two. The code is disposed once the
                        // accept call returns.
                        using var pairingCode = agreement.DerivePairingCode(
                            request.ViewerPublicKey,
                            request.RequestId,
                            registration.DeviceCode);
                        await broker.AcceptAsync(request.RequestId, registration.PresenceToken, pairingCode.PairingId, cancellationToken)
                            .ConfigureAwait(false);
                        output.WriteLine(I18n.T("Consent.AllowedMessage"));
                    }
                    else
                    {
                        await broker.RejectAsync(request.RequestId, registration.PresenceToken, cancellationToken).ConfigureAwait(false);
                        output.WriteLine(I18n.T("Main.ReadyPreviousRejected"));
                    }
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only a cancel by the user lands here. A broker or network failure leaves the loop
            // without unregistering and goes to RunAsync's handler.
            output.WriteLine(I18n.T("Main.DisablingId"));
            // A separate 10-second token is needed because the user's token is already cancelled
            // and would stop the unregister call at once.
            using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            await broker.UnregisterHostAsync(registration.PresenceToken, cleanup.Token).ConfigureAwait(false);
            output.WriteLine(I18n.T("Main.DeviceIdDisabled"));
            return 0;
        }
    }

    private static async Task<int> ConnectAsync(string[] args, TextReader input, TextWriter output, CancellationToken cancellationToken)
    {
        // The "args.Length > 1" guard in RunAsync ensures a target is present.
        var target = args[1];
        // OptionValue returns the word after the option, so a missing --reason gives null and
        // fails the check below.
        var reason = OptionValue(args, "--reason");
        var name = OptionValue(args, "--name") ?? I18n.T("Options.DefaultOperator");
        var permissions = args.Contains("--control")
            ? SessionPermission.ViewScreen | SessionPermission.ControlKeyboardMouse
            : SessionPermission.ViewScreen;
        // Lengths are measured after trimming: a name may be 1 to 80 characters and a reason 1 to
        // 240. A name of "  " trims to 0 and is refused. RunSessionAsync sends the trimmed values.
        if (name.Trim().Length is < 1 or > 80)
        {
            throw new ArgumentException(I18n.T("Options.NameValidation"));
        }

        if (reason is null || reason.Trim().Length is < 1 or > 240)
        {
            throw new ArgumentException(I18n.T("Options.ReasonValidation"));
        }

        // Only the digits are kept, so "123 456-789" becomes "123456789".
        var deviceCode = new string(target.Where(char.IsAsciiDigit).ToArray());
        // Any character other than a digit, space or hyphen marks the target as a pairing code. A
        // target of only those characters is taken as an ID, so "12-34" becomes "1234" and fails
        // the length check below.
        if (!target.All(character => char.IsAsciiDigit(character) || character is ' ' or '-'))
        {
            PairingCode pairingCode;
            try
            {
                pairingCode = PairingCode.Parse(target);
            }
            catch (FormatException)
            {
                throw new ArgumentException(I18n.T("Main.DestinationMustBeNineDigits"));
            }

            using (pairingCode)
            {
                // The pairing-code path uses no broker, device key, device token or relay ticket,
                // and --signin has no effect on it.
                return await RunSessionAsync(new ViewerSession(RelayUri(), pairingCode), name, reason, permissions, input, output, cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        if (deviceCode.Length != 9)
        {
            throw new ArgumentException(I18n.T("Main.DestinationMustBeNineDigits"));
        }

        // The relay address is checked before any broker call, so a bad setting fails before the
        // host is ever asked.
        var relayUri = RelayUri();
        using var identity = LocalDeviceIdentity.LoadOrCreate();
        using var broker = CreateBroker(identity);
        var verified = args.Contains("--signin");
        if (verified)
        {
            await SignInAsync(broker, output, cancellationToken).ConfigureAwait(false);
        }

        output.WriteLine(I18n.T(verified ? "Main.SendingVerifiedRequest" : "Main.SendingGuestRequest"));
        using var agreement = new BrokerKeyAgreement(PeerRole.Viewer);
        var created = await broker.CreateConnectionAsync(deviceCode, agreement.PublicKey, reason, (int)permissions, cancellationToken)
            .ConfigureAwait(false);
        // The code is derived now, before the host decides, so its pairing id can be compared with
        // the one the host reports.
        using var code = agreement.DerivePairingCode(created.HostPublicKey, created.RequestId, deviceCode);
        output.WriteLine(I18n.F("Main.WaitingForResponse", created.HostDisplayName));
        // The local deadline is checked after every poll, in addition to the broker's own Expired
        // status.
        var deadline = DateTimeOffset.UtcNow.AddSeconds(created.ExpiresIn);
        var delay = created.PollInterval;
        while (true)
        {
            // Math.Max keeps at least one second between polls even if the broker sends zero or a
            // negative interval. The first wait uses PollInterval and later waits use RetryAfter.
            await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, delay)), cancellationToken).ConfigureAwait(false);
            var state = await broker.GetConnectionAsync(created.RequestId, cancellationToken).ConfigureAwait(false);
            if (state.Status == CalsazaBrokerClient.Accepted)
            {
                // The host accepts with the pairing id it derived; a different one means the keys
                // the broker relayed are not the ones the two devices hold.
                if (state.PairingId != code.PairingId || state.RelayTicket is null)
                {
                    output.WriteLine(I18n.T("Main.ServerKeyMismatch"));
                    return 1;
                }

                // The relay ticket from the broker goes with the session here; the pairing-code
                // path has none.
                return await RunSessionAsync(new ViewerSession(relayUri, code, state.RelayTicket), name, reason, permissions, input, output, cancellationToken)
                    .ConfigureAwait(false);
            }

            if (state.Status == CalsazaBrokerClient.Rejected)
            {
                output.WriteLine(I18n.T("Main.DestinationRejected"));
                return 1;
            }

            if (state.Status == CalsazaBrokerClient.Expired || DateTimeOffset.UtcNow > deadline)
            {
                output.WriteLine(I18n.T("Main.ConnectionRequestExpired"));
                return 1;
            }

            // Any other status means the request is still pending, so polling goes on with the
            // broker's retry delay.
            delay = state.RetryAfter;
        }
    }

    /// <summary>
    /// Runs the viewer session: statuses printed, each frame saved over frame.png in the working
    /// folder, and while control is granted each typed line sent to the host.
    /// </summary>
    private static async Task<int> RunSessionAsync(
        ViewerSession session,
        string name,
        string reason,
        SessionPermission permissions,
        TextReader input,
        TextWriter output,
        CancellationToken cancellationToken)
    {
        // This is set only by the decision callback, so a session that ends before the host
        // decides returns 1.
        var approved = false;
        var frames = 0;
        using var typing = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The typing loop runs alongside the session only when control was requested; otherwise
        // nothing reads input.
        var typingTask = permissions.HasFlag(SessionPermission.ControlKeyboardMouse)
            ? SendTypedLinesAsync(session, input, typing.Token)
            : Task.CompletedTask;
        try
        {
            await session.RunAsync(
                new ViewerIntroduction(name.Trim(), reason.Trim(), permissions),
                decision => approved = decision.Approved,
                _ => { },
                frame =>
                {
                    // Each frame is disposed after saving and overwrites the same frame.png. The
                    // counter only numbers the message.
                    using (frame)
                    {
                        var path = Path.GetFullPath("frame.png");
                        frame.Save(path, ImageFormat.Png);
                        output.WriteLine(I18n.F("Main.FrameSaved", ++frames, path, frame.Width, frame.Height));
                    }
                },
                output.WriteLine,
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Cancelling and then awaiting typing means no line is sent after the session ends.
            // SendTypedLinesAsync swallows that cancellation, so this await does not throw because
            // of it.
            await typing.CancelAsync().ConfigureAwait(false);
            await typingTask.ConfigureAwait(false);
        }

        output.WriteLine(I18n.T("Main.SessionEnded"));
        // The exit code is 0 only when the host approved the session.
        return approved ? 0 : 1;
    }

    private static async Task SendTypedLinesAsync(ViewerSession session, TextReader input, CancellationToken cancellationToken)
    {
        try
        {
            // The loop ends at end of input, when ReadLine returns null. Each line is sent whole
            // as one RemoteInputEvent.
            while (await ReadLineAsync(input, cancellationToken).ConfigureAwait(false) is { } line)
            {
                // Cancellation, a closed socket or a disposed session ends typing quietly. Any
                // other error faults the task and comes out of the await in RunSessionAsync's
                // finally.
                await session.SendInputAsync(new RemoteInputEvent(line), cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or WebSocketException or ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// A console read can't be cancelled, so the wait for it is.
    /// </summary>
    private static Task<string?> ReadLineAsync(TextReader input, CancellationToken cancellationToken) =>
        Task.Run(input.ReadLine, CancellationToken.None).WaitAsync(cancellationToken);

    private static CalsazaBrokerClient CreateBroker(LocalDeviceIdentity identity)
    {
        // Every broker command needs a device token, and an unset or blank one stops the command
        // before any request.
        var token = Environment.GetEnvironmentVariable("TORTETEC_DEVICE_TOKEN");
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new ArgumentException(I18n.T("Main.DeviceSessionUnavailable"));
        }

        try
        {
            // An unset broker variable becomes an empty string, which new Uri refuses with
            // UriFormatException. That error, and any ArgumentException from the client's
            // constructor, is shown as Validation.DeviceHttps.
            return new CalsazaBrokerClient(new Uri(Environment.GetEnvironmentVariable("TORTETEC_BROKER_URL") ?? string.Empty), token, identity);
        }
        catch (Exception exception) when (exception is ArgumentException or UriFormatException)
        {
            throw new ArgumentException(I18n.T("Validation.DeviceHttps"), exception);
        }
    }

    private static Uri RelayUri()
    {
        // Only absolute ws or wss addresses pass; an unset variable fails TryCreate.
        if (!Uri.TryCreate(Environment.GetEnvironmentVariable("TORTETEC_RELAY_URL"), UriKind.Absolute, out var relayUri) ||
            relayUri.Scheme is not ("ws" or "wss"))
        {
            throw new ArgumentException(I18n.T("Validation.RelayScheme"));
        }

        // Plain ws is allowed only on a loopback host; any other host needs wss.
        if (relayUri.Scheme == "ws" && !relayUri.IsLoopback)
        {
            throw new ArgumentException(I18n.T("Validation.RelayTls"));
        }

        // An address with a query or fragment is refused outright.
        if (!string.IsNullOrEmpty(relayUri.Query) || !string.IsNullOrEmpty(relayUri.Fragment))
        {
            throw new ArgumentException(I18n.T("Validation.RelayQuery"));
        }

        return relayUri;
    }

    private static string? OptionValue(string[] args, string option)
    {
        var index = Array.IndexOf(args, option);
        // An option given as the last argument yields null. The following word is taken as it is,
        // so "--reason --control" gives "--control" as the reason.
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
    }

    /// <summary>
    /// "123456789" becomes "123 456 789", and codes of any other length are returned unchanged.
    /// </summary>
    private static string FormatDeviceCode(string code) =>
        code.Length == 9 ? $"{code[..3]} {code[3..6]} {code[6..]}" : code;
}
