using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using FenleVik.SignatureAgent.BusinessLogic;
using FenleVik.SignatureAgent.BusinessLogic.SignatureDownload;
using Microsoft.Win32;
using Xunit;

// Runs against the signature-service stand-in on HTTPS port 443 for the host names the code fixes;
// stubs/SignatureServer/setup-hosts.sh (run by .ci/run) points them at this machine.
public class DeploymentClientTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test serves its own empty folder.
    /// </summary>
    private readonly string server = TestSupport.NewFolder();

    private Process StartSignatureService()
    {
        var certificate = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "SignatureServer", "certs", "server.pfx"));
        // Plain HTTP on a free port and HTTPS on 443 with the certificate; readiness is judged on
        // 443, the port the code under test uses.
        return TestSupport.StartStandIn("SignatureServer.exe", $"\"{server}\" {TestSupport.FreePort()} 443 \"{certificate}\"", 443);
    }

    private static DeploymentToolConfiguration FreshDeploymentSettings()
    {
        // With no file, Reload yields default settings, such as a first run with no download
        // times.
        File.Delete(DeploymentToolConfiguration.FileName);
        return TestSupport.Reload<DeploymentToolConfiguration>();
    }

    /// <summary>Points the Google stand-in at a new folder and puts Ann's signature files where pushes read them.</summary>
    private static string GoogleMailSettingsWithSignatureFiles()
    {
        var mailSettings = TestSupport.NewFolder();
        Environment.SetEnvironmentVariable("FENLEVIK_GMAIL_ROOT", mailSettings);
        // Both the HTML and text forms are written, and pushes read them from here.
        TestSupport.Write(UserSignatureDownloader.SignatureFilesFolder, "signature.htm", "<b>Ann</b>");
        TestSupport.Write(UserSignatureDownloader.SignatureFilesFolder, "signature.txt", "Ann");
        return mailSettings;
    }

    [Fact]
    public void ValidateAsksTheSignatureServiceForEachAddress()
    {
        TestSupport.Write(server, "ann-at-example.com/signature.htm", "<b>Ann</b>");
        var settings = FreshDeploymentSettings();
        settings.EmailAddress = "ann@example.com";
        using (var service = StartSignatureService())
        {
            // Null means Ann's folder answered with a zip, so her signature counts as set up.
            Assert.Null(settings.Validate());
            var other = DeploymentToolConfiguration.ValidateSecondarySignatures("bob@example.com", CloudDeploymentMode.None);
            service.Kill();

            Assert.False(other.IsSignatureSetup);
            Assert.Contains("- Your Other Email Address does not have a signature set up.", other.ErrorMessage);
        }

        // With the service gone the request fails outright, which gives the connectivity message
        // rather than the missing-signature one.
        Assert.StartsWith("- Unable to validate the Email Address. Check that you have Internet connectivity.", settings.Validate().ErrorMessage);
    }

    [Fact]
    public void DownloadSignatureStripsThePrefixAndUpdatesTheSettings()
    {
        TestSupport.Write(server, "ann-at-example.com/signature.htm", "<b>Ann</b>");
        // The root config.xml travels in every per-user zip; its two flags are expected to land in
        // the saved settings.
        TestSupport.Write(server, "config.xml", "<signatureConfig><setDefaultSignature>false</setDefaultSignature><allowUserToChooseReplyForwardSignature>true</allowUserToChooseReplyForwardSignature></signatureConfig>");
        var settings = FreshDeploymentSettings();
        settings.EmailAddress = "ann@example.com";
        var folder = UserSignatureDownloader.SignatureFilesFolder;
        using (var service = StartSignatureService())
        {
            try
            {
                var downloader = new UserSignatureDownloader();
                // True before any download; false straight after one.
                Assert.True(downloader.CanDownload());
                downloader.DownloadSignature("ann@example.com");
                Assert.False(downloader.CanDownload());
                // The predicate ignores tick and calls CanDownload once per element, so each value
                // equals the running call count, the two calls above being the 1st and 2nd; true
                // is expected only on the 20th and 40th calls.
                Assert.Equal(new[] { 20, 40 }, Enumerable.Range(3, 40).Where(tick => downloader.CanDownload()).ToArray());
                Assert.Equal("<b>Ann</b>", File.ReadAllText(Path.Combine(folder, "signature.htm")));

                // Reloaded from the file to prove the download saved the server and local times
                // and cleared the first-run flag.
                var saved = TestSupport.Reload<DeploymentToolConfiguration>();
                Assert.NotNull(saved.LastDownloadServerTime);
                Assert.NotNull(saved.LastDownloadLocalTime);
                Assert.False(saved.IsFirstRun);
                Assert.False(saved.SetDefaultSignature);
                Assert.True(saved.AllowUserToChooseReplyForwardSignature);

                Thread.Sleep(1100);
                TestSupport.Write(server, "ann-at-example.com/signature.htm", "<b>Ann, Sales</b>");
                // The second argument names a signature whose files are expected under a "Sales "
                // prefix.
                downloader.DownloadSignature("ann@example.com", "Sales");
                Assert.Equal("<b>Ann, Sales</b>", File.ReadAllText(Path.Combine(folder, "Sales signature.htm")));
            }
            finally
            {
                service.Kill();
            }
        }
    }

    [Fact]
    public void OutlookDefaultsFollowTheAddressPolicy()
    {
        const string office = @"Software\Microsoft\Office\";
        var account = office + @"16.0\Outlook\Profiles\Outlook\9375CFF0413111d3B88A00104B2A6676\00000002";
        Registry.CurrentUser.CreateSubKey(account).SetValue("Account Name", Encoding.Unicode.GetBytes("ann@example.com\0"), RegistryValueKind.Binary);
        // Options keys for versions 16.0 and 12.0, plus the zone map root, so the writes below
        // have parents to land under.
        Registry.CurrentUser.CreateSubKey(office + @"16.0\Outlook\Options").Close();
        Registry.CurrentUser.CreateSubKey(office + @"12.0\Outlook\Options").Close();
        Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\Domains").Close();
        TestSupport.Write(UserSignatureDownloader.SignatureFilesFolder, "signature.htm", "<b>Ann</b>");
        var settings = FreshDeploymentSettings();
        settings.EmailAddress = "ann@example.com";
        var policy = AppConfiguration.DefaultInstance;
        // Read afresh each time, so every assertion sees the registry as the last call left it.
        Func<object> newSignature = () => Registry.CurrentUser.OpenSubKey(account).GetValue("New Signature");

        try
        {
            // Never leaves the account untouched even when asked to set defaults.
            policy.DefaultAddressPolicy = DefaultAddressPolicy.Never;
            new UserSignatureDownloader().SetDefaultSignatures(true);
            Assert.Null(newSignature());

            // FirstRun applies defaults only while the settings still mark a first run.
            policy.DefaultAddressPolicy = DefaultAddressPolicy.FirstRun;
            settings.IsFirstRun = false;
            new UserSignatureDownloader().SetDefaultSignatures(true);
            Assert.Null(newSignature());

            settings.IsFirstRun = true;
            new UserSignatureDownloader().SetDefaultSignatures(true);
            // The value names the signature file without its extension, in UTF-16 with a trailing
            // NUL; the reply-forward value gets the same.
            Assert.Equal(Encoding.Unicode.GetBytes("signature\0"), newSignature());
            Assert.Equal(Encoding.Unicode.GetBytes("signature\0"), Registry.CurrentUser.OpenSubKey(account).GetValue("Reply-Forward Signature"));
            // Each Outlook version gets its own EditorPreference value.
            Assert.Equal(131072, Registry.CurrentUser.OpenSubKey(office + @"16.0\Outlook\Options\Mail").GetValue("EditorPreference"));
            Assert.Equal(196609, Registry.CurrentUser.OpenSubKey(office + @"12.0\Outlook\Options\Mail").GetValue("EditorPreference"));

            UserSignatureDownloader.DisableOutlookImageBlocking();
            Assert.Equal(0, Registry.CurrentUser.OpenSubKey(office + @"16.0\Outlook\Options\Mail").GetValue("BlockExtContent"));
            policy.TrustStationeryCentralImages = true;
            UserSignatureDownloader.TrustStationeryCentralImages();
            // Trusting the images adds a zone map key for the image host with an https value.
            Assert.Equal(2, Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\Domains\signature-images.example").GetValue("https"));
        }
        finally
        {
            // DefaultInstance is shared, so its defaults are put back even when an assertion
            // fails.
            policy.DefaultAddressPolicy = DefaultAddressPolicy.Always;
            policy.TrustStationeryCentralImages = false;
        }
    }

    [Fact]
    public void GoogleAppsAccessCodeIsCheckedAndThePushLandsInTheMailbox()
    {
        var mailSettings = GoogleMailSettingsWithSignatureFiles();

        // The URL carries the client id and the URL-encoded out-of-band redirect URI.
        var url = GoogleAppsService.GetAuthorizationUrl("client-1", "secret");
        Assert.Contains("client_id=client-1", url);
        Assert.Contains("redirect_uri=urn%3Aietf%3Awg%3Aoauth%3A2.0%3Aoob", url);
        // An empty access code is refused before any token is saved.
        Assert.False(GoogleAppsService.SetAccessToken("client-1", "secret", ""));
        Assert.True(GoogleAppsService.SetAccessToken("client-1", "secret", "code-1"));
        var saved = File.ReadAllText(GoogleAppsConfiguration.FileName);
        // The token comes back from the file, yet the code itself is not in it as plain text.
        Assert.DoesNotContain("code-1", saved);
        Assert.NotNull(TestSupport.Reload<GoogleAppsConfiguration>().GoogleAppsAccessTokenDecrypted);

        var downloader = new UserSignatureDownloader();
        Assert.True(downloader.PushToCloudService(new GoogleAppsService(), "ann@example.com"));
        Assert.Equal("<b>Ann</b>", File.ReadAllText(Path.Combine(mailSettings, "example.com", "ann.htm")));
        // No files exist under a "Missing" prefix, so the push reports failure.
        Assert.False(downloader.PushToCloudService(new GoogleAppsService(), "ann@example.com", "Missing"));
    }

    [Fact]
    public void GoogleAppsPushWithoutASavedTokenReportsFailure()
    {
        var mailSettings = GoogleMailSettingsWithSignatureFiles();
        // Deleting the file and reloading clears any token a previous test saved, in memory as
        // well.
        File.Delete(GoogleAppsConfiguration.FileName);
        TestSupport.Reload<GoogleAppsConfiguration>();

        Assert.False(new UserSignatureDownloader().PushToCloudService(new GoogleAppsService(), "ann@example.com"));
        // The failed push must write nothing into the mailbox.
        Assert.False(File.Exists(Path.Combine(mailSettings, "example.com", "ann.htm")));
    }
}
