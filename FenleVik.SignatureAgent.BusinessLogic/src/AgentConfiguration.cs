/*
 * Holds the agent settings as one process-wide instance, deserialized from a UTF-16 XML file on
 * the first read of Current. If the file is missing or unreadable, Current holds defaults instead.
 * Callers change the properties, check them with Validate and then call SaveChanges, or call
 * DiscardChanges so the next read loads the file again. SaveChanges writes inside both a process
 * lock and a machine-wide named mutex; reads take neither. AppConfiguration's IsUserMode chooses
 * between the per-user and the machine-wide data folder. The Office 365 password is stored
 * encrypted, and Office365PasswordDecrypted converts it in both directions through
 * ConfigurationHelpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;

namespace FenleVik.SignatureAgent.BusinessLogic
{
    /// <summary>
    /// The settings that the configuration tool writes and the download service and the Exchange agent read.
    /// </summary>
    public class AgentConfiguration
    {
        /// <summary>
        /// Cached instance; null means the next read of Current loads the file.
        /// </summary>
        private static AgentConfiguration current;
        [NonSerialized]
        private static readonly object syncRoot = new object();

        /// <summary>
        /// The Global\ prefix makes one mutex object shared across all sessions on the machine, not
        /// one per session.
        /// </summary>
        private static readonly Mutex fileAccessMutex;

        private static readonly Regex emailAddressRegex = new Regex(@"^[^\s@]+@[^\s@]+\.[^\s@]+$");

        static AgentConfiguration()
        {
            // Grants the world SID full control so that processes running under other accounts can
            // open the same mutex; the mutex is created unowned, and whether it already existed is
            // discarded.
            var securityIdentifier = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null);
            var mutexSecurity = new System.Security.AccessControl.MutexSecurity();
            mutexSecurity.AddAccessRule(new System.Security.AccessControl.MutexAccessRule(securityIdentifier, System.Security.AccessControl.MutexRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));

            fileAccessMutex = new Mutex(false, "Global\\SignatureAgentAgentConfiguration", out _, mutexSecurity);
        }

        private AgentConfiguration()
        {
        }

        public static AgentConfiguration Current
        {
            get
            {
                // Double-checked locking: the outer test skips the lock once loaded, and the inner
                // test stops two threads that raced past the outer test from both loading.
                if (current == null)
                {
                    lock (syncRoot)
                    {
                        if (current == null)
                        {
                            AgentConfiguration value;
                            try
                            {
                                // With no file, the defaults apply: DownloadIntervalHours 1, empty
                                // sets and null strings and times.
                                if (File.Exists(FileName))
                                {
                                    using (var streamReader = new StreamReader(FileName, Encoding.Unicode))
                                    {
                                        value = (AgentConfiguration)new XmlSerializer(typeof(AgentConfiguration)).Deserialize(streamReader);
                                    }
                                }
                                else
                                {
                                    value = new AgentConfiguration();
                                }
                            }
                            catch (Exception exception) when (exception is InvalidOperationException || exception is XmlException || exception is IOException || exception is UnauthorizedAccessException)
                            {
                                // Only these four types are caught. XmlSerializer reports
                                // malformed XML as InvalidOperationException. The error is
                                // recorded and defaults are used, so Current does not return null
                                // for these failures.
                                SentryHelper.CaptureHandledException(exception);
                                value = new AgentConfiguration();
                            }

                            // The fully built object is made visible before the reference is
                            // published to threads that read current without the lock.
                            Thread.MemoryBarrier();
                            current = value;
                        }
                    }
                }

                return current;
            }
        }

        /// <summary>
        /// For example, user mode gives the roaming application-data folder, and otherwise the
        /// machine-wide common application-data folder.
        /// </summary>
        private static string AppDataFolder =>
            AppConfiguration.DefaultInstance.IsUserMode
                ? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
                : Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        private static string SignatureAgentFolder => Path.Combine(AppDataFolder, "FenleVik", "Signature Agent");

        public static string FileName => Path.Combine(SignatureAgentFolder, "AgentConfiguration.xml");

        public string SignatureDownloadUrl { get; set; }

        public string SignatureFilesFolder { get; set; }

        public bool UseExchangeAgent { get; set; }

        /// <summary>
        /// These sets are get-only, so XmlSerializer adds the loaded items to the sets made here,
        /// and the ignore-case comparer survives loading: "Example.com" and "example.com" count
        /// once.
        /// </summary>
        public HashSet<string> InternalDomains { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public HashSet<string> IncludeMessageClasses { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public HashSet<string> IncludeUsers { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public string Office365EmailAddress { get; set; }

        public string Office365Password { get; set; }

        [XmlIgnore]
        public string Office365PasswordDecrypted
        {
            // Null stays null both ways. The stored text is Base64 of data protected under the
            // current scope, so it decrypts only under that same user or machine scope.
            get => Office365Password != null ? ConfigurationHelpers.Decrypt(Office365Password) : null;
            set => Office365Password = value != null ? ConfigurationHelpers.Encrypt(value) : null;
        }

        public int DownloadIntervalHours { get; set; } = 1;

        public DateTime? LastDownloadServerTime { get; set; }

        public DateTime? LastDownloadLocalTime { get; set; }

        /// <summary>
        /// Checks the settings.
        /// </summary>
        /// <returns>Null when the settings are valid, otherwise one line per error.</returns>
        public string Validate()
        {
            var errorBuilder = new StringBuilder();

            if (!Uri.TryCreate(SignatureDownloadUrl, UriKind.Absolute, out var url) || (url.Scheme != Uri.UriSchemeHttp && url.Scheme != Uri.UriSchemeHttps))
            {
                errorBuilder.AppendLine("- The Signature Download URL must be a valid http or https address.");
            }

            if (string.IsNullOrWhiteSpace(SignatureFilesFolder))
            {
                errorBuilder.AppendLine("- The Signature Files Folder must be set.");
            }

            if (DownloadIntervalHours < 1 || DownloadIntervalHours > 24)
            {
                errorBuilder.AppendLine("- The Download Interval must be between 1 and 24 hours.");
            }

            if (!string.IsNullOrEmpty(Office365Password) && (Office365EmailAddress == null || !emailAddressRegex.IsMatch(Office365EmailAddress)))
            {
                errorBuilder.AppendLine("- The Office 365 Email Address must be a valid email address in the form user@domain.");
            }

            // Each error ends in a newline; with no errors the result is null, not an empty
            // string.
            return errorBuilder.Length == 0 ? null : errorBuilder.ToString();
        }

        public void SaveChanges()
        {
            // The lock orders saves inside this process; the named mutex orders them across
            // processes.
            lock (syncRoot)
            {
                try
                {
                    // AbandonedMutexException means the last owner exited without releasing; the
                    // wait still acquires the mutex, so saving goes on.
                    fileAccessMutex.WaitOne(5000);
                }
                catch (AbandonedMutexException)
                {
                }

                try
                {
                    Directory.CreateDirectory(SignatureAgentFolder);

                    var xmlSettings = new XmlWriterSettings
                    {
                        Encoding = Encoding.Unicode,
                        Indent = true
                    };

                    // FileMode.Create truncates an existing file before writing.
                    using (var configStream = new FileStream(FileName, FileMode.Create))
                    using (var xmlWriter = XmlWriter.Create(configStream, xmlSettings))
                    {
                        var ns = new XmlSerializerNamespaces();
                        // An empty prefix mapped to the empty namespace stops the serializer from
                        // writing xsi and xsd declarations on the root element.
                        ns.Add(string.Empty, string.Empty);
                        new XmlSerializer(GetType()).Serialize(xmlWriter, this, ns);
                    }
                }
                catch (Exception exception) when (exception is XmlException || exception is IOException || exception is UnauthorizedAccessException)
                {
                    SentryHelper.CaptureHandledException(exception);
                    Tracing.TraceError("Unable to save the agent configuration. Details: " + exception.Message);
                    // A partly written file is deleted so that the next load finds no file and
                    // uses defaults.
                    if (File.Exists(FileName))
                    {
                        File.Delete(FileName);
                    }
                }
                finally
                {
                    try
                    {
                        // ReleaseMutex throws ApplicationException when the calling thread does
                        // not own the mutex, for example when WaitOne returned false; that case is
                        // ignored here.
                        fileAccessMutex.ReleaseMutex();
                    }
                    catch (ApplicationException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Drops the changes that were not saved; the next read of <see cref="Current"/> loads the file again.
        /// </summary>
        public static void DiscardChanges()
        {
            lock (syncRoot)
            {
                // Unsaved edits on the old instance are dropped; code that still holds the old
                // reference keeps using it.
                current = null;
            }
        }
    }
}
