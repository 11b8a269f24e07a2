/*
 * Checks that the agent, deployment tool and Google Apps settings persist to their files and read
 * back through TestSupport.Reload, with passwords and secrets kept out of the file text. Two tests
 * change the shared Current instances, while the validation test builds its own AgentConfiguration
 * through the non-public constructor so it starts from empty values. Validation is checked by the
 * exact message lines each bad field produces.
 */
using System;
using System.IO;
using FenleVik.SignatureAgent.BusinessLogic;
using Xunit;

public class ConfigurationTests
{
    [Fact]
    public void AgentSettingsRoundTripWithEncryptedPassword()
    {
        // Current is shared, so the values set here stay in place for any later test that reads
        // it.
        var settings = AgentConfiguration.Current;
        settings.SignatureDownloadUrl = "http://127.0.0.1:1/signatures";
        settings.SignatureFilesFolder = "/tmp/signatures";
        // Added in mixed case; the reloaded list is expected to hold it lower-cased.
        settings.InternalDomains.Add("Example.com");
        settings.IncludeUsers.Add("ann@example.com");
        settings.Office365EmailAddress = "admin@example.com";
        settings.Office365PasswordDecrypted = "secret";
        settings.DownloadIntervalHours = 3;
        // Assert.Equal on DateTime compares ticks only, so the Kind may change on reload but the
        // time, down to the second, must survive exactly.
        settings.LastDownloadLocalTime = new DateTime(2026, 12, 18, 9, 30, 5, DateTimeKind.Utc);
        Assert.Null(settings.Validate());
        settings.SaveChanges();

        // The password is written encrypted, so its plain text must not appear anywhere in the
        // file.
        Assert.DoesNotContain("secret", File.ReadAllText(AgentConfiguration.FileName));
        var loaded = TestSupport.Reload<AgentConfiguration>();
        // A different instance proves the values came back from the file, not from the cached
        // object.
        Assert.NotSame(settings, loaded);
        Assert.Equal("secret", loaded.Office365PasswordDecrypted);
        Assert.Contains("example.com", loaded.InternalDomains);
        Assert.Contains("ann@example.com", loaded.IncludeUsers);
        Assert.Equal(3, loaded.DownloadIntervalHours);
        Assert.Equal(settings.LastDownloadLocalTime, loaded.LastDownloadLocalTime);
        Assert.Equal("/tmp/signatures", loaded.SignatureFilesFolder);
    }

    [Fact]
    public void AgentSettingsValidateNamesEachError()
    {
        // nonPublic true lets Activator use the hidden constructor, giving an instance separate
        // from Current.
        var settings = (AgentConfiguration)Activator.CreateInstance(typeof(AgentConfiguration), true);
        settings.SignatureDownloadUrl = "ftp://signatures";
        settings.SignatureFilesFolder = "/tmp/signatures";
        settings.Office365EmailAddress = "admin";
        // Sets the stored form directly rather than through Office365PasswordDecrypted.
        settings.Office365Password = "c2VjcmV0";
        // Validate returns one string holding a line per error, so Contains checks substrings.
        var errors = settings.Validate();
        Assert.Contains("- The Signature Download URL must be a valid http or https address.", errors);
        Assert.Contains("- The Office 365 Email Address must be a valid email address in the form user@domain.", errors);
        settings.SignatureDownloadUrl = "https://signatures.example/all";
        // A null password still validates, so the password is not required for the settings to
        // pass.
        settings.Office365Password = null;
        Assert.Null(settings.Validate());
    }

    [Fact]
    public void DeploymentSettingsKeepIntervalAndRoundTrip()
    {
        var settings = DeploymentToolConfiguration.Current;
        // The setter clamps to 1 through 24 hours: 0 becomes 1 and 30 becomes 24.
        settings.DownloadIntervalHours = 0;
        Assert.Equal(1, settings.DownloadIntervalHours);
        settings.DownloadIntervalHours = 30;
        Assert.Equal(24, settings.DownloadIntervalHours);
        settings.SecondaryEmailAddress = "other@example.com";
        settings.SaveChanges();

        var loaded = TestSupport.Reload<DeploymentToolConfiguration>();
        Assert.Equal(24, loaded.DownloadIntervalHours);
        Assert.Equal("other@example.com", loaded.SecondaryEmailAddress);
    }

    [Fact]
    public void DeploymentSettingsRejectMalformedAddresses()
    {
        DeploymentToolConfiguration.Current.EmailAddress = "not an address";
        // Only the malformed address is reported; each error line ends with Environment.NewLine.
        Assert.Equal("- The Email Address must be a valid email address in the form user@domain." + Environment.NewLine,
            DeploymentToolConfiguration.Current.Validate().ErrorMessage);
        Assert.Equal("- Your Other Email Address must be a valid email address in the form user@domain." + Environment.NewLine,
            DeploymentToolConfiguration.ValidateSecondarySignatures("other", CloudDeploymentMode.None).ErrorMessage);
        // No secondary address means nothing to validate and a null result.
        Assert.Null(DeploymentToolConfiguration.ValidateSecondarySignatures(null, CloudDeploymentMode.None));
    }

    [Fact]
    public void GoogleAppsSecretsRoundTripEncrypted()
    {
        // Deleting the file first makes Reload start from empty settings, so no auth info is
        // available yet.
        File.Delete(GoogleAppsConfiguration.FileName);
        var settings = TestSupport.Reload<GoogleAppsConfiguration>();
        Assert.False(settings.IsGoogleAppsAuthInfoAvailable);
        settings.GoogleAppsClientIdDecrypted = "client-id";
        settings.GoogleAppsClientSecretDecrypted = "client-secret";
        settings.GoogleAppsAccessCodeDecrypted = "access-code";
        settings.GoogleAppsRefreshTokenDecrypted = "refresh-token";
        settings.SaveChanges();

        var text = File.ReadAllText(GoogleAppsConfiguration.FileName);
        Assert.DoesNotContain("client-secret", text);
        var loaded = TestSupport.Reload<GoogleAppsConfiguration>();
        Assert.True(loaded.IsGoogleAppsAuthInfoAvailable);
        Assert.Equal("client-secret", loaded.GoogleAppsClientSecretDecrypted);
        Assert.Equal("refresh-token", loaded.GoogleAppsRefreshTokenDecrypted);
        // Only the other four values were set, so the access token reloads as null.
        Assert.Null(loaded.GoogleAppsAccessTokenDecrypted);
    }
}
