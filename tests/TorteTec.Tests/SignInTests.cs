/*
 * The Calsaza ID jobs against the stand-in servers: signing in through the browser stand-in and
 * seeing the devices an account sent verified requests to, a sign-in the person denies, and the
 * address book refused without a valid account token.
 */
using System.Net;
using TorteTec.Windows;

namespace TorteTec.Tests;

[Collection("stub")]
public sealed class SignInTests(StubServerFixture stub)
{
    [Fact]
    public async Task SignedInRequestsAreVerifiedAndSynchronized()
    {
        var connectOutput = new StringWriter();
        var signInOutput = new StringWriter();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(90));

        var connected = await Windows.Program.RunAsync(
            ["connect", "314159265", "--reason", "Sync", "--signin"], TextReader.Null, connectOutput, connectOutput, timeout.Token);
        var signedIn = await Windows.Program.RunAsync(["signin"], TextReader.Null, signInOutput, signInOutput, timeout.Token);

        Assert.True(connected == 0, connectOutput.ToString());
        Assert.Contains(I18n.T("Main.SendingVerifiedRequest"), connectOutput.ToString());
        Assert.True(signedIn == 0, signInOutput.ToString());
        Assert.Contains(I18n.F("Identity.SignedIn", "Calsaza Stub Account"), signInOutput.ToString());
        Assert.Contains(I18n.F("Main.SyncedIds", 1), signInOutput.ToString());
        Assert.Contains("314 159 265  Simulated remote computer", signInOutput.ToString());
    }

    [Fact]
    public async Task DeniedSignInEndsWithTheCatalogsMessage()
    {
        using var identity = new CalsazaIdentityClient(stub.BaseUri);
        using var browser = new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
        });

        // The person answers on the page before the browser stand-in opens it; the first answer stands.
        var denied = await Assert.ThrowsAnyAsync<OperationCanceledException>(() => identity.SignInAsync(
            prompt => browser.GetAsync(prompt.VerificationUriComplete + "&deny=1").Result.EnsureSuccessStatusCode(),
            _ => { },
            CancellationToken.None));

        Assert.Equal(I18n.T("Identity.Denied"), denied.Message);
    }

    [Fact]
    public async Task AddressBookNeedsAValidAccountToken()
    {
        using var deviceIdentity = LocalDeviceIdentity.LoadOrCreate();
        using var broker = new CalsazaBrokerClient(stub.BaseUri, "test-device-token", deviceIdentity);
        await Assert.ThrowsAsync<InvalidOperationException>(() => broker.GetAddressBookAsync(CancellationToken.None));

        broker.SetAccountToken("not-an-issued-token");
        var refused = await Assert.ThrowsAsync<CalsazaBrokerException>(() => broker.GetAddressBookAsync(CancellationToken.None));

        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
    }
}
