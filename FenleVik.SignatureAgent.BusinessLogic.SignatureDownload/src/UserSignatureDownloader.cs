/*
 * Downloads a user's signature archive over HTTPS and extracts it into the signature folder, and
 * also into the packaged-Office copy when that folder exists. It then applies the archive's
 * settings to the shared DeploymentToolConfiguration and the registry. CanDownload counts its own
 * calls and, together with the stored last download time, decides whether a download is due.
 * DownloadSignature fetches and extracts the archive and records the server and local times. For
 * the default signature only, it also saves the config flags and calls SetDefaultSignatures and
 * DisableOutlookImageBlocking. Folder paths come from the highest numeric Office registry key and
 * are cached in static fields. PushToCloudService sends the extracted files to an
 * ICloudEmailService.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using Microsoft.Win32;

namespace FenleVik.SignatureAgent.BusinessLogic.SignatureDownload
{
    public class UserSignatureDownloader
    {
        /// <summary>
        /// Number of CanDownload calls counted since start or since the last scheduled download;
        /// reset to 0 only when a non-first call is allowed.
        /// </summary>
        private int fiveMinuteBlocksElapsed;
        /// <summary>
        /// Cleared by the first CanDownload call made while an email address is configured, so the
        /// special first-call rule applies only once.
        /// </summary>
        private bool isInitialDownloadSinceStart = true;

        /// <summary>
        /// Returns false without counting while no email address is configured. Otherwise each call
        /// adds one to the counter.
        /// </summary>
        public bool CanDownload()
        {
            if (String.IsNullOrEmpty(DeploymentToolConfiguration.Current.EmailAddress))
            {
                return false;
            }

            fiveMinuteBlocksElapsed++;

            // Threshold in calls. Example: DownloadIntervalHours 2 gives 40, so the 40th counted
            // call passes; an interval of 0 lets every call pass.
            var checkDownloadNowIndicator = DeploymentToolConfiguration.Current.DownloadIntervalHours*20;

            // On the first call the counter is not reset. If that call returns false because the
            // last download is too recent, the next true comes only when the counter reaches the
            // threshold: at interval 4, call 80 since start.
            if (fiveMinuteBlocksElapsed >= checkDownloadNowIndicator || isInitialDownloadSinceStart)
            {
                /**
                 * Disobey the rule if it is first time start
                 */
                if (isInitialDownloadSinceStart)
                {
                    isInitialDownloadSinceStart = false;

                    // DownloadSignature stores this time with DateTime.UtcNow, so comparing
                    // against UtcNow keeps both sides in UTC. With no stored time the first call
                    // always allows a download.
                    if (DeploymentToolConfiguration.Current.LastDownloadLocalTime == null)
                    {
                        /**
                         * No need to invoke date time comparison as there's no last downloaded local time
                         */
                        return true;
                    }
                    else
                    {
                        /**
                         * Simply check datetime difference
                         */
                        return (DateTime.UtcNow - DeploymentToolConfiguration.Current.LastDownloadLocalTime.Value).TotalHours >=
                                DeploymentToolConfiguration.Current.DownloadIntervalHours;
                    }
                }
                else
                {
                    /**
                     * Not a first time start, download now and count the next interval from here
                     */
                    fiveMinuteBlocksElapsed = 0;
                    return true;
                }
            }

            // Reached on calls below the threshold, after the first one.
            return false;
        }

        /// <summary>
        /// Only a try/finally surrounds the work, so network, extraction and parsing errors reach
        /// the caller; the temporary file is still deleted. Configuration times are updated only
        /// after both extractions succeed.
        /// </summary>
        public void DownloadSignature(string emailAddress, string signatureName = null)
        {
            string tempFile = null;

            try
            {
                // GetTempFileName creates an empty file on disk, so the finally block deletes it
                // even when the request fails before anything is written.
                tempFile = Path.GetTempFileName();
                // The address is appended as the last path segment of the request.
                var requestUri = String.Concat("https://signatures.example/sig-all-folders.php/", emailAddress);

                // When a server time is known, it is sent as lastModified. The quoted '%20' is
                // emitted literally, so the date and time are joined by an already-encoded space.
                if (DeploymentToolConfiguration.Current.LastDownloadServerTime != null)
                {
                    requestUri = requestUri + "?lastModified=" + DeploymentToolConfiguration.Current.LastDownloadServerTime.Value.ToString("yyyy-MM-dd'%20'HH:mm:ss");
                }

                // This setting is process-wide; it limits every later connection made through
                // ServicePointManager to TLS 1.2, not just this request.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                var httpWebRequest = (HttpWebRequest) WebRequest.Create(requestUri);
                // Sends the current Windows user's credentials if the server asks for
                // authentication.
                httpWebRequest.UseDefaultCredentials = true;
                httpWebRequest.UserAgent = AppConfiguration.UserAgent;

                using Stream responseStream = ((HttpWebResponse) httpWebRequest.GetResponse()).GetResponseStream();

                // GetResponse throws WebException for error status codes, so only a successful
                // response reaches this point.
                if (responseStream != null)
                {
                    // Buffering the body into the temporary file gives the parser a seekable
                    // stream that can be rewound and read from the start.
                    using (var fileStream = new FileStream(tempFile, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                    {
                        responseStream.CopyTo(fileStream);

                        // The copy leaves the position at the end; without rewinding, the archive
                        // would be read from the end of the data.
                        fileStream.Position = 0;
                        var parser = new SignatureDownloadParser(fileStream);
                        var stripEmailPath = emailAddress.Replace("@", "-at-");
                        var config = parser.Extract(SignatureFilesFolder, stripEmailPath, signatureName);

                        // Non-null only when the packaged-Office signature folder exists. The same
                        // stream is extracted a second time, so parser.Files gains a second set of
                        // paths and LastDownloadServerTime reflects the second extraction.
                        if (StoreSignatureFilesFolder != null)
                        {
                            /** Store version **/
                            parser.Extract(StoreSignatureFilesFolder, stripEmailPath, signatureName);
                        }

                        // This is null when no non-blank timestamp was found, which drops the
                        // lastModified query from the next request.
                        DeploymentToolConfiguration.Current.LastDownloadServerTime = parser.LastDownloadServerTime;
                        // Stored in UTC for CanDownload's elapsed-hours check.
                        DeploymentToolConfiguration.Current.LastDownloadLocalTime = DateTime.UtcNow;
                        DeploymentToolConfiguration.Current.IsFirstRun = false;

                        // Named signatures are only extracted; config flags and registry defaults
                        // are applied only for the default download.
                        if (signatureName == null)
                        {
                            //Update the config
                            DeploymentToolConfiguration.Current.SetDefaultSignature = config.SetDefaultSignature;
                            DeploymentToolConfiguration.Current.AllowUserToChooseReplyForwardSignature = config.AllowUserToChooseReplyForwardSignature;

                            // When users may not choose, the reply/forward default is forced on,
                            // regardless of its stored value.
                            if (!DeploymentToolConfiguration.Current.AllowUserToChooseReplyForwardSignature)
                            {
                                DeploymentToolConfiguration.Current.SetDefaultReplyForwardSignature = true;
                            }
                            DeploymentToolConfiguration.Current.DisableImageBlocking = config.DisableImageBlocking;
                            // Persists the updated flags before the registry steps, which read
                            // them back from DeploymentToolConfiguration.Current.
                            DeploymentToolConfiguration.Current.SaveChanges();

                            if (DeploymentToolConfiguration.Current.SetDefaultSignature)
                            {
                                SetDefaultSignatures(DeploymentToolConfiguration.Current.SetDefaultReplyForwardSignature);
                            }

                            if (DeploymentToolConfiguration.Current.DisableImageBlocking)
                            {
                                DisableOutlookImageBlocking();
                            }
                        }
                    }
                }
            }
            finally
            {
                if (tempFile != null && File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }
            }
        }

        /// <summary>
        /// Backing field for SignatureFolderName, filled on first access and shared by all
        /// instances.
        /// </summary>
        private static string signatureFolderName;

        /// <summary>
        /// Scans subkeys of the Office key whose names contain only digits and dots. Each one that
        /// parses to a higher decimal than any seen so far has its Common\General "Signatures"
        /// value read. The value replaces the cached name only when present, so if the highest
        /// version lacks it, an earlier, lower version's value can remain.
        /// </summary>
        private static string SignatureFolderName
        {
            get
            {
                if (signatureFolderName == null)
                {
                    Tracing.TraceInformation("Attempting to find Signatures folder...");

                    using (var officeKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office"))
                    {
                        if (officeKey != null)
                        {
                            Tracing.TraceInformation("Opened Office Registry key.");

                            var subKeyNames = officeKey.GetSubKeyNames();
                            decimal? latestOfficeVersion = null;

                            foreach (var subKeyName in subKeyNames)
                            {
                                bool isNumeric = true;

                                foreach (var ch in subKeyName)
                                {
                                    // Char.IsNumber also accepts non-ASCII digits, and names like
                                    // "1.2.3" pass this filter. Convert.ToDecimal rejects these,
                                    // which is why FormatException is caught below.
                                    if (!Char.IsNumber(ch) && ch != '.')
                                    {
                                        isNumeric = false;
                                    }
                                }

                                if (isNumeric)
                                {
                                    try
                                    {
                                        // Invariant culture makes "16.0" parse with a dot as the
                                        // decimal separator regardless of the user's locale.
                                        var subKeyNameAsDecimal = Convert.ToDecimal(subKeyName, CultureInfo.InvariantCulture);
                                        // Subkey order is not relied on. With keys "15.0" and
                                        // "16.0" in either order, 16.0 ends as
                                        // latestOfficeVersion; a lower key read first may have
                                        // been opened too.
                                        if (latestOfficeVersion == null || subKeyNameAsDecimal > latestOfficeVersion)
                                        {
                                            latestOfficeVersion = subKeyNameAsDecimal;
                                            Tracing.TraceInformation(String.Format("Found key for Office version {0}.", subKeyNameAsDecimal));

                                            using (var commonKey = officeKey.OpenSubKey(subKeyName + @"\Common\General"))
                                            {
                                                if (commonKey != null)
                                                {
                                                    Tracing.TraceInformation(String.Format("Found Common key for Office version {0}.", subKeyNameAsDecimal));

                                                    var signaturesFolderName = (string)commonKey.GetValue("Signatures");
                                                    commonKey.Close();
                                                    if (signaturesFolderName != null)
                                                    {
                                                        signatureFolderName = signaturesFolderName;
                                                        Tracing.TraceInformation("Found Signatures folder name " + signatureFolderName + ".");
                                                    }
                                                }

                                            }
                                        }
                                    }
                                    catch (FormatException e)
                                    {
                                        Tracing.TraceError("Error retrieving the signature files folder.", e);
                                        SentryHelper.CaptureHandledException(e);
                                    }
                                    catch (OverflowException e)
                                    {
                                        Tracing.TraceError("Error retrieving the signature files folder.", e);
                                        SentryHelper.CaptureHandledException(e);
                                    }
                                }
                            }
                        }
                    }

                    if (signatureFolderName == null)
                    {
                        Tracing.TraceInformation("Signature key not found, using default.");
                        // Fallback used when no Office key provided a value, giving
                        // %APPDATA%\Microsoft\Signatures.
                        signatureFolderName = "Signatures";
                    }
                }

                return signatureFolderName;
            }
        }

        private static string signatureFilesFolder;

        /// <summary>
        /// Combines the roaming application-data folder with "Microsoft" and the resolved folder
        /// name. Computed once per process and never checked for existence.
        /// </summary>
        public static string SignatureFilesFolder
        {
            get
            {
                if (signatureFilesFolder == null)
                {
                    var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Microsoft\" + SignatureFolderName);
                    signatureFilesFolder = folder;
                    Tracing.TraceInformation("Using Signatures path: " + folder);
                }

                return signatureFilesFolder;
            }
        }

        private static string storeSignatureFilesFolder;

        /// <summary>
        /// Cached only when the folder exists. Otherwise the field stays null and the check is
        /// repeated on each access, so a folder created later is picked up.
        /// </summary>
        public static string StoreSignatureFilesFolder
        {
            get
            {
                if (storeSignatureFilesFolder == null)
                {
                    var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        @"Packages\Microsoft.Office.Desktop_8wekyb3d8bbwe\LocalCache\Roaming\Microsoft\" + SignatureFolderName);

                    if (Directory.Exists(folder))
                    {
                        storeSignatureFilesFolder = folder;
                        Tracing.TraceInformation("Using Store Signatures path: " + folder);
                    }
                }
                return storeSignatureFilesFolder;
            }
        }

        /// <summary>
        /// Uses the same highest-numeric-version scan as SignatureFolderName, reading
        /// Outlook\DefaultProfile. It then falls back to the Windows Messaging Subsystem profiles
        /// key, and finally to "Outlook", so it never returns null.
        /// </summary>
        private string GetDefaultProfileName()
        {
            string profileName = null;

            using (var officeKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office"))
            {
                if (officeKey != null)
                {
                    var subKeyNames = officeKey.GetSubKeyNames();
                    decimal? latestOfficeVersion = null;

                    foreach (var subKeyName in subKeyNames)
                    {
                        bool isNumeric = true;

                        foreach (var ch in subKeyName)
                        {
                            if (!Char.IsNumber(ch) && ch != '.')
                            {
                                isNumeric = false;
                            }
                        }

                        if (isNumeric)
                        {
                            try
                            {
                                var subKeyNameAsDecimal = Convert.ToDecimal(subKeyName, CultureInfo.InvariantCulture);
                                if (latestOfficeVersion == null || subKeyNameAsDecimal > latestOfficeVersion)
                                {
                                    latestOfficeVersion = subKeyNameAsDecimal;

                                    // This opens the key for writing although only a value is
                                    // read. Exceptions other than FormatException and
                                    // OverflowException are not caught here and reach the caller.
                                    using (var outlookKey = officeKey.OpenSubKey(subKeyName + @"\Outlook", true))
                                    {
                                        if (outlookKey != null)
                                        {
                                            var outlookProfileName = (string)outlookKey.GetValue("DefaultProfile");
                                            outlookKey.Close();

                                            if (outlookProfileName != null)
                                            {
                                                profileName = outlookProfileName;
                                            }
                                        }
                                    }
                                }
                            }
                            catch (FormatException e)
                            {
                                SentryHelper.CaptureHandledException(e);
                            }
                            catch (OverflowException e)
                            {
                                SentryHelper.CaptureHandledException(e);
                            }
                        }
                    }
                }
            }
            if (profileName == null)
            {
                using (var windowsMessagingKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem\Profiles"))
                {
                    if (windowsMessagingKey != null)
                    {
                        profileName = (string)windowsMessagingKey.GetValue("DefaultProfile");
                        windowsMessagingKey.Close();
                    }
                }
            }

            if (profileName == null)
            {
                profileName = "Outlook";
            }

            return profileName;
        }

        /// <summary>
        /// Applies only under policy Always, or FirstRun while IsFirstRun is set. For the 16.0 and
        /// 15.0 profile keys and the Windows Messaging Subsystem profile key, every account subkey
        /// of the default profile goes through SetSelectedOutlookSignature. The EditorPreference
        /// value in Options\Mail is then normalised for versions 16.0, 15.0, 14.0 and 12.0. Missing
        /// keys are skipped. Registry security, access and Win32 errors are sent to SentryHelper
        /// and swallowed; other exceptions propagate.
        /// </summary>
        public void SetDefaultSignatures(bool setReplyForwardSignature)
        {
            try
            {
                AppConfiguration config = AppConfiguration.DefaultInstance;
                // && binds tighter than ||, so this reads: Always, or (FirstRun and IsFirstRun).
                if (config.DefaultAddressPolicy == DefaultAddressPolicy.Always ||
                    config.DefaultAddressPolicy == DefaultAddressPolicy.FirstRun &&
                    DeploymentToolConfiguration.Current.IsFirstRun)
                {
                    // GetDefaultProfileName never returns null, so the null check below always
                    // passes.
                    var profileName = GetDefaultProfileName();

                    //Support for 2016 clients
                    if (profileName != null)
                    {
                        //Connect to CurrentUser/Office/16.0/Outlook/Profiles/ProfileName/
                        var outlookProfilesKeyName = String.Format(@"Software\Microsoft\Office\16.0\Outlook\Profiles\{0}", profileName);

                        // Opened writable because SetSelectedOutlookSignature writes into nested
                        // subkeys of this profile.
                        using (var outlookProfileKey = Registry.CurrentUser.OpenSubKey(outlookProfilesKeyName, true))
                        {
                            if (outlookProfileKey != null)
                            {
                                // There are two levels: each subkey here is passed on, and
                                // SetSelectedOutlookSignature then inspects that subkey's own
                                // children.
                                var profileSubKeys = outlookProfileKey.GetSubKeyNames();

                                foreach (var subKeyName in profileSubKeys)
                                {
                                    using (var subKey = outlookProfileKey.OpenSubKey(subKeyName, true))
                                    {
                                        if (subKey != null)
                                        {
                                            SetSelectedOutlookSignature(subKey, setReplyForwardSignature);
                                            subKey.Close();
                                        }
                                    }
                                }
                                outlookProfileKey.Close();
                            }
                        }

                        //Set the default editor as the Outlook Rich Text editor in case anyone has it set to the Word Editor
                        using (var outlookSettingsKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\16.0\Outlook\Options", true))
                        {
                            if (outlookSettingsKey != null)
                            {
                                // Creates Mail when missing so the writable open on the next
                                // statement finds it.
                                using (var existingMailKey = outlookSettingsKey.OpenSubKey(@"Mail"))
                                    if (existingMailKey == null)
                                        outlookSettingsKey.CreateSubKey(@"Mail")?.Dispose();
                                using (var mailKey = outlookSettingsKey.OpenSubKey(@"Mail", true))
                                {
                                    if (mailKey != null)
                                    {
                                        // A missing value gives null, which matches neither
                                        // accepted value, so it gets written.
                                        var currentValue = (int?)mailKey.GetValue("EditorPreference", null);

                                        // An existing value of 131072 or 196609 is left as it is;
                                        // anything else is overwritten.
                                        if (currentValue != 131072 && currentValue != 196609)
                                        {
                                            mailKey.SetValue("EditorPreference", 131072, RegistryValueKind.DWord);
                                        }
                                    }
                                }
                            }
                        }

                        //Support for 2013 clients
                        //Connect to CurrentUser/Office/15.0/Outlook/Profiles/ProfileName/
                        outlookProfilesKeyName = String.Format(@"Software\Microsoft\Office\15.0\Outlook\Profiles\{0}", profileName);

                        // Same profile walk as for 16.0, against the 15.0 key.
                        using (var outlookProfileKey = Registry.CurrentUser.OpenSubKey(outlookProfilesKeyName, true))
                        {
                            if (outlookProfileKey != null)
                            {
                                var profileSubKeys = outlookProfileKey.GetSubKeyNames();

                                foreach (var subKeyName in profileSubKeys)
                                {
                                    using (var subKey = outlookProfileKey.OpenSubKey(subKeyName, true))
                                    {
                                        if (subKey != null)
                                        {
                                            SetSelectedOutlookSignature(subKey, setReplyForwardSignature);
                                            subKey.Close();
                                        }
                                    }
                                }
                                outlookProfileKey.Close();
                            }
                        }

                        //Set the default editor as the Outlook Rich Text editor in case anyone has it set to the Word Editor
                        using (var outlookSettingsKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\15.0\Outlook\Options", true))
                        {
                            if (outlookSettingsKey != null)
                            {
                                using (var existingMailKey = outlookSettingsKey.OpenSubKey(@"Mail"))
                                    if (existingMailKey == null)
                                        outlookSettingsKey.CreateSubKey(@"Mail")?.Dispose();
                                using (var mailKey = outlookSettingsKey.OpenSubKey(@"Mail", true))
                                {
                                    if (mailKey != null)
                                    {
                                        var currentValue = (int?)mailKey.GetValue("EditorPreference", null);

                                        if (currentValue != 131072 && currentValue != 196609)
                                        {
                                            mailKey.SetValue("EditorPreference", 131072, RegistryValueKind.DWord);
                                        }
                                    }
                                }
                            }
                        }

                        //Support for Outlook 2010
                        //Connect to CurrentUser/Windows NT/CurrentVersion/Windows Messaging Subsystem/Profiles/ProfileName/
                        outlookProfilesKeyName = String.Format(@"Software\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem\Profiles\{0}", profileName);
                        // The profile name comes from the lookup above and is used unchanged for
                        // this older profile location.
                        using (var outlook10ProfileKey = Registry.CurrentUser.OpenSubKey(outlookProfilesKeyName, true))
                        {
                            if (outlook10ProfileKey != null)
                            {
                                var profileSubKeys = outlook10ProfileKey.GetSubKeyNames();

                                foreach (var subKeyName in profileSubKeys)
                                {
                                    using (var subKey = outlook10ProfileKey.OpenSubKey(subKeyName, true))
                                    {
                                        if (subKey != null)
                                        {
                                            SetSelectedOutlookSignature(subKey, setReplyForwardSignature);
                                            subKey.Close();
                                        }
                                    }
                                }

                                outlook10ProfileKey.Close();
                            }
                        }

                        //Set the default editor as the Outlook Rich Text editor in case anyone has it set to the Word Editor
                        using (var outlookSettingsKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\14.0\Outlook\Options", true))
                        {
                            if (outlookSettingsKey != null)
                            {
                                using (var existingMailKey = outlookSettingsKey.OpenSubKey(@"Mail"))
                                    if (existingMailKey == null)
                                        outlookSettingsKey.CreateSubKey(@"Mail")?.Dispose();
                                using (var mailKey = outlookSettingsKey.OpenSubKey(@"Mail", true))
                                {
                                    if (mailKey != null)
                                    {
                                        var currentValue = (int?)mailKey.GetValue("EditorPreference", null);

                                        if (currentValue != 131072 && currentValue != 196609)
                                        {
                                            mailKey.SetValue("EditorPreference", 131072, RegistryValueKind.DWord);
                                        }
                                    }
                                }
                            }
                        }

                        // For 12.0 the replacement written is 196609 rather than 131072, though
                        // both values are still accepted as already set.
                        using (var outlookSettingsKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\12.0\Outlook\Options", true))
                        {
                            if (outlookSettingsKey != null)
                            {
                                using (var existingMailKey = outlookSettingsKey.OpenSubKey(@"Mail"))
                                    if (existingMailKey == null)
                                        outlookSettingsKey.CreateSubKey(@"Mail")?.Dispose();
                                using (var mailKey = outlookSettingsKey.OpenSubKey(@"Mail", true))
                                {
                                    if (mailKey != null)
                                    {
                                        var currentValue = (int?)mailKey.GetValue("EditorPreference", null);

                                        if (currentValue != 131072 && currentValue != 196609)
                                        {
                                            mailKey.SetValue("EditorPreference", 196609, RegistryValueKind.DWord);
                                        }
                                    }
                                } 
                            }
                        }
                    }
                }
            }
            catch (System.Security.SecurityException e)
            {
                // Only these three exception types are swallowed; any other propagates to
                // DownloadSignature's caller.
                SentryHelper.CaptureHandledException(e);
            }
            catch (UnauthorizedAccessException e)
            {
                SentryHelper.CaptureHandledException(e);
            }
            catch (Win32Exception e)
            {
                SentryHelper.CaptureHandledException(e);
            }
        }


        /// <summary>
        /// Does nothing unless the app configuration enables it. It reuses the domain's subkey
        /// under ZoneMap\Domains or creates it, then writes DWORD 2 under "https". Only these three
        /// exception types are swallowed.
        /// </summary>
        public static void TrustStationeryCentralImages()
        {
            if (AppConfiguration.DefaultInstance.TrustStationeryCentralImages)
            {
                try
                {
                    using (var domainsKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\Domains", true))
                    {
                        if (domainsKey != null)
                        {
                            using var stationeryCentralDomainKey = domainsKey.OpenSubKey("signature-images.example", true) ?? domainsKey.CreateSubKey("signature-images.example");
                            if (stationeryCentralDomainKey != null)
                            {
                                stationeryCentralDomainKey.SetValue("https", 2, RegistryValueKind.DWord);
                            }
                        }
                    }
                }
                catch (Win32Exception e)
                {
                    SentryHelper.CaptureHandledException(e);
                }
                catch (System.Security.SecurityException e)
                {
                    SentryHelper.CaptureHandledException(e);
                }
                catch (UnauthorizedAccessException e)
                {
                    SentryHelper.CaptureHandledException(e);
                }
            }
        }

        /// <summary>
        /// Affects only the 16.0 Options\Mail key and does nothing when that key is absent; it is
        /// never created here.
        /// </summary>
        public static void DisableOutlookImageBlocking()
        {
            try
            {
                using (var outlookOptionsMailKey =
                    Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\16.0\Outlook\Options\Mail", true))
                {
                    if (outlookOptionsMailKey != null)
                    {
                        outlookOptionsMailKey.SetValue("BlockExtContent", 0, RegistryValueKind.DWord);
                    }
                }
            }
            catch (Win32Exception e)
            {
                SentryHelper.CaptureHandledException(e);
            }
            catch (System.Security.SecurityException e)
            {
                SentryHelper.CaptureHandledException(e);
            }
            catch (UnauthorizedAccessException e)
            {
                SentryHelper.CaptureHandledException(e);
            }
        }

        /// <summary>
        /// For each child key that has an "Account Name", the name is decoded and matched against
        /// the configured address. A match writes the default signature name, and optionally the
        /// reply/forward one, as NUL-terminated UTF-16 binary values. Children without a readable
        /// account name are left unchanged.
        /// </summary>
        private void SetSelectedOutlookSignature(RegistryKey outlookProfileKey, bool setReplyForwardSignature)
        {
            var profileEntryNames = outlookProfileKey.GetSubKeyNames();
            foreach (var entryName in profileEntryNames)
            {
                using (var entryKey = outlookProfileKey.OpenSubKey(entryName, true))
                {
                    if (entryKey != null)
                    {
                        var accountName = entryKey.GetValue("Account Name");
                        if (accountName != null)
                        {
                            var byteArrayAccountName = accountName as byte[];

                            string accountNameString;
                            if (byteArrayAccountName != null)
                            {
                                accountNameString = Encoding.Unicode.GetString(byteArrayAccountName).TrimEnd('\0');
                            }
                            else if (accountName is string)
                            {
                                accountNameString = (string)accountName;
                            }
                            else
                            {
                                accountNameString = null;
                            }

                            if (!String.IsNullOrEmpty(accountNameString))
                            {
                                if (AppConfiguration.DefaultInstance.IgnoreProfileEmailAddress ||
                                     accountNameString.IndexOf(DeploymentToolConfiguration.Current.EmailAddress, StringComparison.InvariantCultureIgnoreCase) >= 0)
                                {
                                    // The value is the signature's base name without extension,
                                    // followed by a NUL, stored as UTF-16.
                                    byte[] signatureValue = Encoding.Unicode.GetBytes("signature" + '\0');

                                    // Only the main signature folder is checked. If the default
                                    // HTML file is missing, neither the new nor the reply/forward
                                    // value is written.
                                    if (File.Exists(Path.Combine(SignatureFilesFolder, @"signature.htm")))
                                    {
                                        entryKey.SetValue("New Signature", signatureValue, RegistryValueKind.Binary);

                                        if (setReplyForwardSignature)
                                        {
                                            if (File.Exists(Path.Combine(SignatureFilesFolder, @"reply-signature.htm")))
                                            {
                                                byte[] replyForwardSignatureValue = Encoding.Unicode.GetBytes("reply-signature" + '\0');
                                                entryKey.SetValue("Reply-Forward Signature", replyForwardSignatureValue, RegistryValueKind.Binary);
                                            }
                                            else
                                            {
                                                // Without a separate reply file, replies and
                                                // forwards reuse the main signature.
                                                entryKey.SetValue("Reply-Forward Signature", signatureValue, RegistryValueKind.Binary);
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        entryKey.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Null and empty signatureName both select the default file names; otherwise the name and
        /// a space are prefixed, as in "Sales signature.htm". Both files must exist in
        /// SignatureFilesFolder. Read errors propagate, while service errors are traced, sent to
        /// SentryHelper and turned into false.
        /// </summary>
        public bool PushToCloudService(ICloudEmailService cloudEmailService, string emailAddress, string signatureName = null)
        {
            string htmlFile;

            if (String.IsNullOrEmpty(signatureName))
            {
                htmlFile = "signature.htm";
            }
            else
            {
                htmlFile = signatureName + " signature.htm";
            }

            string textFile;

            if (String.IsNullOrEmpty(signatureName))
            {
                textFile = "signature.txt";
            }
            else
            {
                textFile = signatureName + " signature.txt";
            }

            string htmlFullFile = Path.Combine(SignatureFilesFolder, htmlFile);
            string textFullFile = Path.Combine(SignatureFilesFolder, textFile);

            // If either file is missing, the service is not called and the method returns false.
            if (File.Exists(htmlFullFile) && File.Exists(textFullFile))
            {
                string htmlData;
                string textData;

                // StreamReader defaults to UTF-8 and honours a byte order mark if the file has
                // one.
                using (var htmlFileStream = new StreamReader(htmlFullFile))
                {
                    htmlData = htmlFileStream.ReadToEnd();
                }

                using (var textFileStream = new StreamReader(textFullFile))
                {
                    textData = textFileStream.ReadToEnd();
                }

                try
                {
                    // The service's own boolean is passed back unchanged.
                    return cloudEmailService.SetSignatures(emailAddress, htmlData, textData);
                }
                catch (Exception e)
                {
                    Tracing.TraceError("Unable to set the signature on Office 365. Details: " + e);
                    SentryHelper.CaptureHandledException(e);
                }
            }

            // Reached when a file is missing or the service call threw.
            return false;
        }
    }
}
