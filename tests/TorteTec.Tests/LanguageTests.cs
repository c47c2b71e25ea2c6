/*
 * The language job as the start runs it, and the device proof every broker call carries.
 */
using System.Security.Cryptography;
using System.Text;
using TorteTec.Windows;

namespace TorteTec.Tests;

/// <summary>
/// Each test here changes the process-wide interface language, so every test puts "en" back in a
/// finally block for the tests that run after it.
/// </summary>
public sealed class LanguageTests
{
    [Fact]
    public async Task ChosenLanguageIsSavedListedAndKeptByALaterStart()
    {
        var output = new StringWriter();
        try
        {
            // The same output writer takes both normal and error output, so the assertions below
            // see the language listing and any message together.
            var exitCode = await Windows.Program.RunAsync(["language", "ru"], TextReader.Null, output, output, CancellationToken.None);
            // Initialize re-reads the saved choice, as a later start of the program would, instead
            // of trusting the language already in memory.
            I18n.Initialize();

            Assert.Equal(0, exitCode);
            // The listing marks the current language with "*" and, once "ru" is chosen, names the
            // other languages in Russian too.
            Assert.Contains("* ru  Русский", output.ToString());
            Assert.Contains("  en  Английский", output.ToString());
            Assert.Equal("ru", I18n.Locale);
            Assert.Equal("Выполнен вход как Ann.", I18n.F("Identity.SignedIn", "Ann"));

            // The test expects that asking for "de-DE" leaves "en" in the settings file rather
            // than keeping "ru", and that the next Initialize reads that back.
            await Windows.Program.RunAsync(["language", "de-DE"], TextReader.Null, output, output, CancellationToken.None);
            Assert.Equal("en", File.ReadAllText(I18n.SettingsPath).Trim());
            I18n.Initialize();
            Assert.Equal("en", I18n.Locale);
        }
        finally
        {
            I18n.SaveLocale("en");
        }
    }

    [Fact]
    public void PluralsAndPersianLayoutFollowTheLanguage()
    {
        try
        {
            // SaveLocale is expected to switch the live language as well, because the checks below
            // follow it with no Initialize call.
            I18n.SaveLocale("en");
            // The message picks its singular or plural form from the count: 1 gives "ID" and 3
            // gives "IDs".
            Assert.Equal("Calsaza ID active • 1 synchronized ID", I18n.F("Main.SyncedIds", 1));
            Assert.Equal("Calsaza ID active • 3 synchronized IDs", I18n.F("Main.SyncedIds", 3));
            Assert.Equal(RightToLeft.No, I18n.Direction);

            // Persian is the right-to-left case: the direction, the leading alignments and the
            // message box options must all flip together.
            I18n.SaveLocale("fa");
            Assert.True(I18n.IsRightToLeft);
            Assert.Equal(RightToLeft.Yes, I18n.Direction);
            Assert.Equal(ContentAlignment.MiddleRight, I18n.MiddleLeading);
            Assert.Equal(HorizontalAlignment.Right, I18n.HorizontalLeading);
            Assert.Equal(MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign, I18n.MessageBoxDirection);
        }
        finally
        {
            I18n.SaveLocale("en");
        }
    }
}

public sealed class DeviceRequestProofTests
{
    [Fact]
    public void SignatureCoversTheExactRequestWithThisDevicesKey()
    {
        using var identity = LocalDeviceIdentity.LoadOrCreate();
        var payload = "{\"presence_token\":\"a\"}"u8.ToArray();
        var (timestamp, nonce, signature) = DeviceRequestProof.Sign(identity, HttpMethod.Post, "/v1/hosts/poll", payload);
        using var reloaded = LocalDeviceIdentity.LoadOrCreate();
        var (_, _, reloadedSignature) = DeviceRequestProof.Sign(reloaded, HttpMethod.Post, "/v1/hosts/poll", payload);
        using var key = ECDsa.Create();
        key.ImportPkcs8PrivateKey(File.ReadAllBytes(LocalDeviceIdentity.KeyPath), out _);

        // Rebuilds the signed text: method, path, timestamp, nonce and the lowercase hex SHA-256
        // of the body, joined by newlines.
        byte[] Signed(string method, string body) => Encoding.UTF8.GetBytes(string.Join(
            '\n', method, "/v1/hosts/poll", timestamp, nonce, Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(body)))));

        Assert.Equal(22, nonce.Length);
        // The timestamp is in Unix seconds and must fall within the last five seconds.
        Assert.InRange(long.Parse(timestamp), DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 5, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        Assert.True(key.VerifyData(Signed("POST", "{\"presence_token\":\"a\"}"), Convert.FromBase64String(signature), HashAlgorithmName.SHA256));
        // Changing only the body or only the method must break verification, so both are covered
        // by the signature.
        Assert.False(key.VerifyData(Signed("POST", "{\"presence_token\":\"b\"}"), Convert.FromBase64String(signature), HashAlgorithmName.SHA256));
        Assert.False(key.VerifyData(Signed("GET", "{\"presence_token\":\"a\"}"), Convert.FromBase64String(signature), HashAlgorithmName.SHA256));
        // Signing the same request again with the reloaded identity must not give the same
        // signature.
        Assert.NotEqual(signature, reloadedSignature);
    }
}
