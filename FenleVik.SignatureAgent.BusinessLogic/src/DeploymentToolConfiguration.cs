/*
 * Keeps the agent's deployment settings as one shared instance that is loaded lazily from a UTF-16
 * XML file and written back on request. Current reads the file once under a lock. It falls back to
 * a default instance when the file is absent or cannot be read or parsed, and reports most of
 * those failures to SentryHelper. SaveChanges serializes the instance back to the same path while
 * holding both an in-process lock and a machine-wide named mutex, so concurrent writers in this or
 * other processes do not interleave. Validate and ValidateSecondarySignatures check an address's
 * shape with a regex, then probe the signature download URL for it, and return null when nothing
 * is wrong.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;

using SharpRaven;
using SharpRaven.Data;

namespace FenleVik.SignatureAgent.BusinessLogic
{
    /// <summary>
    /// Outside code reaches the shared instance through Current, since the constructor is private.
    /// Callers change that instance and then call SaveChanges to persist it.
    /// </summary>
    public class DeploymentToolConfiguration
    {
        /// <summary>
        /// The validation methods append a raw email address to this base to form the probe URL.
        /// </summary>
        public const string SingleSignatureDownloadBaseUrl = "https://bundle.sigservice.example/sig-all-folders.php/";
        public const string SignatureNotFoundUrl = "https://www.sigsupport.example/pages/signature-not-found.html";
        public const string EditSignatureBaseUrl = "https://www.sigservice.example/signatures/redir.php?email=";
        public const string CreateSignatureBaseUrl = "https://sigservice.example/sig.php/";

        /// <summary>
        /// Current sets this once and then reuses it for the life of the process. It is not reset
        /// here, so edits that other processes make to the file later are not seen by an instance
        /// that is already loaded.
        /// </summary>
        private static DeploymentToolConfiguration current;
        /// <summary>
        /// Guards the first load in Current and every SaveChanges call within this process.
        /// </summary>
        [NonSerialized]
        private static readonly object syncRoot = new object();

        /// <summary>
        /// Named mutex opened in the static constructor. It serializes file writes across
        /// processes, which the in-process lock alone cannot do.
        /// </summary>
        private static readonly Mutex fileAccessMutex;

        private static readonly Regex emailAddressRegex = new Regex(@"^[^\s@]+?@[^\s@]+?\.[^\s@]+?$");

        /// <summary>
        /// Backing field for DownloadIntervalHours. It stays 0 when the XML has no value for it,
        /// and Current then replaces it with 1.
        /// </summary>
        private int downloadIntervalHours;

        /// <summary>
        /// These flags start as true on a new instance. They stay true when the loaded XML lacks
        /// them, because XmlSerializer only sets the properties present in the file.
        /// </summary>
        public bool EnableAutoUpdate { get; set; } = true;

        public bool LastOffice365SyncSucceeded { get; set; } = true;
        public bool SetDefaultSignature { get; set; } = true;
        public bool SetDefaultReplyForwardSignature { get; set; } = true;
        public bool SecondaryEmailLastOffice365SyncSucceeded { get; set; } = true;

        static DeploymentToolConfiguration()
        {
            // Giving full control to the world SID lets processes under any account open and use
            // the same mutex.
            var securityIdentifier = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null);
            var mutexSecurity = new System.Security.AccessControl.MutexSecurity();
            mutexSecurity.AddAccessRule(new System.Security.AccessControl.MutexAccessRule(securityIdentifier, System.Security.AccessControl.MutexRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));

            bool createdNew;
            // The "Global\\" prefix puts the mutex in the namespace shared by all sessions.
            // initiallyOwned is false, so creating it never takes ownership.
            fileAccessMutex = new Mutex(false, "Global\\SignatureAgentDeploymentToolConfiguration", out createdNew, mutexSecurity);
        }

        /// <summary>
        /// Private, so other code goes through Current for the shared instance.
        /// </summary>
        private DeploymentToolConfiguration()
        {
        }

        public static DeploymentToolConfiguration Current
        {
            get
            {
                // Double-checked locking. The unlocked test keeps later reads cheap, and the
                // repeated test inside the lock stops two threads that both saw null from loading
                // the file twice.
                if (current == null)
                {
                    lock (syncRoot)
                    {
                        if (current == null)
                        {
                            try
                            {
                                if (File.Exists(FileName))
                                {
                                    // Read as UTF-16 (Encoding.Unicode) to match the encoding
                                    // SaveChanges writes with.
                                    using (var streamReader = new StreamReader(FileName, Encoding.Unicode))
                                    {
                                        var xmlSerializer = new XmlSerializer(typeof(DeploymentToolConfiguration));
                                        var value = (DeploymentToolConfiguration)xmlSerializer.Deserialize(streamReader);
                                        // The barrier comes before publishing, so threads that
                                        // read current without the lock see a fully deserialized
                                        // object.
                                        Thread.MemoryBarrier();
                                        current = value;
                                    }
                                }
                                else
                                {
                                    Thread.MemoryBarrier();
                                    current = new DeploymentToolConfiguration();
                                }

                                // A missing or zero interval becomes 1 hour. The field is written
                                // directly, so this also covers the new default instance created
                                // when no file exists.
                                if (current.downloadIntervalHours == 0)
                                {
                                    current.downloadIntervalHours = 1;
                                }
                            }
                            catch (InvalidOperationException exception)
                            {
                                // XmlSerializer reports malformed documents as
                                // InvalidOperationException, so this is the usual path for a
                                // corrupt file. The caller gets a default instance rather than an
                                // exception.
                                SentryHelper.CaptureHandledException(exception);

                                current = new DeploymentToolConfiguration();
                            }
                            catch (XmlException exception)
                            {
                                SentryHelper.CaptureHandledException(exception);

                                current = new DeploymentToolConfiguration();
                            }
                            catch (IOException exception)
                            {
                                SentryHelper.CaptureHandledException(exception);

                                current = new DeploymentToolConfiguration();
                            }
                            catch (UnauthorizedAccessException)
                            {
                                // Unlike the other load failures, a lack of permission is not
                                // reported to Sentry and only yields a default instance.
                                current = new DeploymentToolConfiguration();
                            }
                        }
                    }
                }

                return current;
            }
        }

        /// <summary>
        /// User mode keeps the file in the per-user roaming application data folder. Otherwise it
        /// goes to the machine-wide common application data folder, so the two modes use different
        /// files.
        /// </summary>
        private static string AppDataFolder =>
            AppConfiguration.DefaultInstance.IsUserMode
                ? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
                : Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        private static string FenleVikFolder => Path.Combine(AppDataFolder, "FenleVik");

        private static string SignatureDeploymentToolFolder => Path.Combine(FenleVikFolder, "Signature Deployment Tool");

        /// <summary>
        /// Recomputed on every access from AppConfiguration's current mode. Both Current and
        /// SaveChanges resolve the file through it.
        /// </summary>
        public static string FileName => Path.Combine(SignatureDeploymentToolFolder, "DeploymentToolConfiguration.xml");

        public int DownloadIntervalHours
        {
            get
            {
                return downloadIntervalHours;
            }
            set
            {
                // Clamps the interval into 1..24 hours. For example, 0 or -5 store 1, 30 stores
                // 24, and 6 stores 6.
                if (value < 1)
                {
                    downloadIntervalHours = 1;
                }
                else if (value > 24)
                {
                    downloadIntervalHours = 24;
                }
                else
                {
                    downloadIntervalHours = value;
                }
            }
        }

        public string EmailAddress { get; set; }

        public string Client { get; set; }

        public CloudDeploymentMode CloudDeploymentMode { get; set; }

        public bool AllowUserToChooseReplyForwardSignature { get; set; }

        public bool DisableImageBlocking { get; set; }

        public string TemporarySignatureName { get; set; }

        public string SecondaryEmailAddress { get; set; }
        public string SecondaryEmailAddressSignatureName { get; set; }
        public CloudDeploymentMode SecondaryEmailCloudDeploymentMode { get; set; }

        public DateTime? LastDownloadServerTime { get; set; }

        public DateTime? LastDownloadLocalTime { get; set; }

        /// <summary>
        /// Starts as true and stays true when the loaded XML has no IsFirstRun element.
        /// </summary>
        private bool isFirstRun = true;

        public bool IsFirstRun
        {
            get
            {
                return isFirstRun;
            }
            set
            {
                isFirstRun = value;
            }
        }

        public DateTime? DeferUpdatesUntil { get; set; }

        /// <summary>
        /// Returns null when the primary address passes. Otherwise it returns a result whose
        /// ErrorMessage holds one "- " line per problem. The regex test runs first, and only if it
        /// passes is a live request sent to the download URL for the address, using the credentials
        /// of the current security context.
        /// </summary>
        public SignatureValidationResult Validate()
        {
            var errorBuilder = new StringBuilder();
            var result = new SignatureValidationResult();

            // A null or empty address fails here without any network call.
            if (string.IsNullOrEmpty(this.EmailAddress) || !emailAddressRegex.IsMatch(this.EmailAddress))
            {
                errorBuilder.AppendLine("- The Email Address must be a valid email address in the form user@domain.");
            }
            else
            {
                var queryUrl = SingleSignatureDownloadBaseUrl + this.EmailAddress;
                try
                {
                    var request = (HttpWebRequest)WebRequest.Create(queryUrl);

                    request.UseDefaultCredentials = true;
                    request.UserAgent = AppConfiguration.UserAgent;

                    // Any response that GetResponse returns without throwing counts as the
                    // signature being present. The body is not read.
                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        response.Close();
                    }
                }
                catch (WebException webEx)
                {
                    // GetResponse throws WebException for error statuses. Only a 404 means the
                    // address has no signature, and only that case sets IsSignatureSetup to false.
                    // Timeouts, name-resolution failures and other statuses yield the connectivity
                    // message instead.
                    if (webEx.Response is HttpWebResponse webResponse && webResponse.StatusCode == HttpStatusCode.NotFound)
                    {
                        errorBuilder.AppendLine("- The Email Address does not have a signature set up. You must set up a signature to continue.");
                        result.IsSignatureSetup = false;
                    }
                    else
                    {
                        errorBuilder.AppendLine("- Unable to validate the Email Address. Check that you have Internet connectivity.");
                    }
                }
                catch (ProtocolViolationException)
                {
                    errorBuilder.AppendLine("- Unable to validate the Email Address. Check that the format is valid.");
                }
                catch (UriFormatException)
                {
                    // WebRequest.Create throws this when the appended address does not form a
                    // valid URI.
                    errorBuilder.AppendLine("- Unable to validate the Email Address. Check that the format is valid.");
                }
                catch (System.Security.SecurityException)
                {
                    errorBuilder.AppendLine("- Unable to validate the Email Address. Check that you have Internet connectivity.");
                }
            }

            // An empty builder means no problem was found, and the result object built above is
            // discarded.
            if (errorBuilder.Length == 0)
            {
                return null;
            }

            result.ErrorMessage = errorBuilder.ToString();
            return result;
        }

        /// <summary>
        /// Runs the same two-stage check as Validate, but takes the address as an argument instead
        /// of reading the instance. A null or empty address is accepted and returns null.
        /// </summary>
        public static SignatureValidationResult ValidateSecondarySignatures(string secondaryEmailAddress, CloudDeploymentMode secondaryEmailCloudDeploymentMode)
        {
            var errorBuilder = new StringBuilder();
            var result = new SignatureValidationResult();

            if (!string.IsNullOrEmpty(secondaryEmailAddress))
            {
                if (!emailAddressRegex.IsMatch(secondaryEmailAddress))
                {
                    errorBuilder.AppendLine("- Your Other Email Address must be a valid email address in the form user@domain.");
                }
                else
                {
                    var queryUrl = SingleSignatureDownloadBaseUrl + secondaryEmailAddress;
                    try
                    {
                        var request = (HttpWebRequest)WebRequest.Create(queryUrl);

                        request.UseDefaultCredentials = true;
                        request.UserAgent = AppConfiguration.UserAgent;

                        using (var response = (HttpWebResponse)request.GetResponse())
                        {
                            response.Close();
                        }
                    }
                    catch (WebException webEx)
                    {
                        if (webEx.Response is HttpWebResponse webResponse && webResponse.StatusCode == HttpStatusCode.NotFound)
                        {
                            errorBuilder.AppendLine("- Your Other Email Address does not have a signature set up. You must set up a signature to continue.");
                            result.IsSignatureSetup = false;
                        }
                        else
                        {
                            errorBuilder.AppendLine("- Unable to validate Your Other Email Address. Check that you have Internet connectivity.");
                        }
                    }
                    catch (ProtocolViolationException)
                    {
                        errorBuilder.AppendLine("- Unable to validate Your Other Email Address. Check that the format is valid.");
                    }
                    catch (UriFormatException)
                    {
                        errorBuilder.AppendLine("- Unable to validate Your Other Email Address. Check that the format is valid.");
                    }
                    catch (System.Security.SecurityException)
                    {
                        errorBuilder.AppendLine("- Unable to validate Your Other Email Address. Check that you have Internet connectivity.");
                    }
                }
            }

            if (errorBuilder.Length == 0)
            {
                return null;
            }

            result.ErrorMessage = errorBuilder.ToString();
            return result;
        }

        /// <summary>
        /// Writes this instance to FileName as indented UTF-16 XML, replacing any existing file.
        /// The in-process lock is taken first and the named mutex second. Both are reentrant for
        /// the owning thread, which the empty-file retry below relies on.
        /// </summary>
        public void SaveChanges()
        {
            lock (syncRoot)
            {
                try
                {
                    // An AbandonedMutexException means a previous owner exited without releasing.
                    // The wait still grants ownership, so the exception is ignored and the save
                    // continues.
                    fileAccessMutex.WaitOne(5000);
                }
                catch (AbandonedMutexException)
                {
                }

                // CreateDirectory also creates any missing parent folders, such as the FenleVik
                // folder.
                if (!Directory.Exists(SignatureDeploymentToolFolder))
                {
                    Directory.CreateDirectory(SignatureDeploymentToolFolder);
                }

                var xmlSettings = new XmlWriterSettings
                {
                    Encoding = Encoding.Unicode,
                    Indent = true
                };

                try
                {
                    // FileMode.Create truncates an existing file before writing, so a failure
                    // partway through leaves partial content, which the catch blocks delete.
                    using (var configStream = new FileStream(FileName, FileMode.Create))
                    {
                        using (var xmlWriter = XmlWriter.Create(configStream, xmlSettings))
                        {
                            var ns = new XmlSerializerNamespaces();
                            // Mapping the empty prefix to the empty namespace stops the serializer
                            // from adding xsi and xsd declarations to the root element.
                            ns.Add(string.Empty, string.Empty);

                            var xmlSerializer = new XmlSerializer(GetType());
                            xmlSerializer.Serialize(xmlWriter, this, ns);

                            xmlWriter.Flush();
                            xmlWriter.Close();
                        }
                    }

                    // We shouldn't let an empty configuration file be written.
                    var fileInfo = new FileInfo(FileName);
                    // The retry calls SaveChanges again on the same thread, nested inside the lock
                    // and mutex already held. Each level's finally releases the mutex once.
                    if (fileInfo.Length == 0)
                    {
                        File.Delete(FileName);
                        this.SaveChanges();
                    }
                }
                catch (XmlException exception)
                {
                    SentryHelper.CaptureHandledException(exception);
                    // On a write failure the file is removed rather than left truncated, so the
                    // next fresh load finds no file and starts from defaults.
                    if (File.Exists(FileName))
                    {
                        File.Delete(FileName);
                    }
                }
                catch (IOException exception)
                {
                    SentryHelper.CaptureHandledException(exception);
                    if (File.Exists(FileName))
                    {
                        File.Delete(FileName);
                    }
                }
                catch (UnauthorizedAccessException exception)
                {
                    SentryHelper.CaptureHandledException(exception);
                    if (File.Exists(FileName))
                    {
                        File.Delete(FileName);
                    }
                }
                finally
                {
                    try
                    {
                        // ReleaseMutex throws ApplicationException when this thread does not own
                        // the mutex, such as after the wait timed out. Ignoring it lets the lock
                        // still be released normally.
                        fileAccessMutex.ReleaseMutex();
                    }
                    catch (ApplicationException)
                    {
                    }
                }
            }
        }
    }
}
