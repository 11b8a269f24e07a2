/*
 * Holds the Google Apps client credentials, tokens and domain name as one shared instance, loaded
 * lazily from its own UTF-16 XML file in the same folder as the deployment tool configuration.
 * Current loads the file once under a lock, and on any read, parse or permission failure it
 * reports the error to SentryHelper and falls back to an empty instance. Each secret reaches the
 * XML only in the form returned by ConfigurationHelpers.Encrypt, while a paired XmlIgnore property
 * converts to and from that form. SaveChanges writes the file under an in-process lock and a named
 * mutex separate from the deployment tool's.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;

namespace FenleVik.SignatureAgent.BusinessLogic
{
    /// <summary>
    /// Callers read and change the instance from Current and then call SaveChanges. Nothing reaches
    /// the file until then.
    /// </summary>
    public class GoogleAppsConfiguration
    {
        /// <summary>
        /// Set once by Current and kept for the life of the process.
        /// </summary>
        private static GoogleAppsConfiguration current;
        [NonSerialized]
        private static readonly object syncRoot = new object();

        private static readonly Mutex fileAccessMutex;

        static GoogleAppsConfiguration()
        {
            // Granting full control to the world SID lets processes under any account open this
            // mutex.
            var securityIdentifier = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null);
            var mutexSecurity = new System.Security.AccessControl.MutexSecurity();
            mutexSecurity.AddAccessRule(new System.Security.AccessControl.MutexAccessRule(securityIdentifier, System.Security.AccessControl.MutexRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));

            bool createdNew;
            // Has its own global name, so saving this file and saving the deployment tool file do
            // not block each other.
            fileAccessMutex = new Mutex(false, "Global\\SignatureAgentGoogleAppsConfiguration", out createdNew, mutexSecurity);
        }

        private GoogleAppsConfiguration()
        {
        }

        public static GoogleAppsConfiguration Current
        {
            get
            {
                // The outer test avoids the lock after the first load, and the inner test stops a
                // thread that waited on the lock from loading a second time.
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
                                    // UTF-16 here matches the encoding SaveChanges writes with.
                                    using (var streamReader = new StreamReader(FileName, Encoding.Unicode))
                                    {
                                        var xmlSerializer = new XmlSerializer(typeof(GoogleAppsConfiguration));
                                        var value = (GoogleAppsConfiguration)xmlSerializer.Deserialize(streamReader);
                                        // The barrier precedes the assignment, so threads reading
                                        // current without the lock see a fully deserialized
                                        // object.
                                        Thread.MemoryBarrier();
                                        current = value;
                                    }
                                }
                                else
                                {
                                    Thread.MemoryBarrier();
                                    current = new GoogleAppsConfiguration();
                                }
                            }
                            catch (InvalidOperationException ex)
                            {
                                // XmlSerializer reports malformed content as
                                // InvalidOperationException. Here, as in each catch below, the
                                // failure is reported and an empty instance stands in for the
                                // file's content in this process.
                                SentryHelper.CaptureHandledException(ex);

                                current = new GoogleAppsConfiguration();
                            }
                            catch (XmlException ex)
                            {
                                SentryHelper.CaptureHandledException(ex);

                                current = new GoogleAppsConfiguration();
                            }
                            catch (IOException ex)
                            {
                                SentryHelper.CaptureHandledException(ex);

                                current = new GoogleAppsConfiguration();
                            }
                            catch (UnauthorizedAccessException ex)
                            {
                                // Permission failures are reported too and yield an instance whose
                                // properties are all null.
                                SentryHelper.CaptureHandledException(ex);

                                current = new GoogleAppsConfiguration();
                            }
                        }
                    }
                }

                return current;
            }
        }

        /// <summary>
        /// User mode resolves to the per-user roaming application data folder, and otherwise to the
        /// machine-wide common one.
        /// </summary>
        private static string AppDataFolder =>
            AppConfiguration.DefaultInstance.IsUserMode
                ? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
                : Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        private static string FenleVikFolder => Path.Combine(AppDataFolder, "FenleVik");

        /// <summary>
        /// Public here, unlike in DeploymentToolConfiguration, but both resolve to the same folder.
        /// </summary>
        public static string SignatureDeploymentToolFolder => Path.Combine(FenleVikFolder, "Signature Deployment Tool");

        public static string FileName => Path.Combine(SignatureDeploymentToolFolder, "GoogleAppsConfiguration.xml");

        /// <summary>
        /// Holds the string produced by ConfigurationHelpers.Encrypt, and this stored form is what
        /// gets serialized. Assigning it directly stores the string exactly as given.
        /// </summary>
        public string GoogleAppsClientId { get; set; }

        /// <summary>
        /// XmlIgnore keeps this converted value out of the file. Each read passes the stored string
        /// through ConfigurationHelpers.Decrypt, and null maps to null in both directions without
        /// calling the helpers.
        /// </summary>
        [XmlIgnore]
        public string GoogleAppsClientIdDecrypted
        {
            get
            {
                if (GoogleAppsClientId != null)
                {
                    return ConfigurationHelpers.Decrypt(GoogleAppsClientId);
                }

                return default(string);
            }

            set
            {
                if (value != null)
                {
                    GoogleAppsClientId = ConfigurationHelpers.Encrypt(value);
                }
                else
                {
                    GoogleAppsClientId = default(string);
                }
            }
        }

        /// <summary>
        /// Same pairing of a stored form and a converted property as the client ID, used here for
        /// the client secret.
        /// </summary>
        public string GoogleAppsClientSecret { get; set; }

        [XmlIgnore]
        public string GoogleAppsClientSecretDecrypted
        {
            get
            {
                if (GoogleAppsClientSecret != null)
                {
                    return ConfigurationHelpers.Decrypt(GoogleAppsClientSecret);
                }

                return default(string);
            }

            set
            {
                if (value != null)
                {
                    GoogleAppsClientSecret = ConfigurationHelpers.Encrypt(value);
                }
                else
                {
                    GoogleAppsClientSecret = default(string);
                }
            }
        }

        /// <summary>
        /// Same pairing for the access code, which IsGoogleAppsAuthInfoAvailable also checks.
        /// </summary>
        public string GoogleAppsAccessCode { get; set; }

        [XmlIgnore]
        public string GoogleAppsAccessCodeDecrypted
        {
            get
            {
                if (GoogleAppsAccessCode != null)
                {
                    return ConfigurationHelpers.Decrypt(GoogleAppsAccessCode);
                }

                return default(string);
            }

            set
            {
                if (value != null)
                {
                    GoogleAppsAccessCode = ConfigurationHelpers.Encrypt(value);
                }
                else
                {
                    GoogleAppsAccessCode = default(string);
                }
            }
        }

        /// <summary>
        /// The access and refresh tokens follow the same pairing, but the availability check below
        /// does not consult them.
        /// </summary>
        public string GoogleAppsAccessToken { get; set; }

        [XmlIgnore]
        public string GoogleAppsAccessTokenDecrypted
        {
            get
            {
                if (GoogleAppsAccessToken != null)
                {
                    return ConfigurationHelpers.Decrypt(GoogleAppsAccessToken);
                }

                return default(string);
            }

            set
            {
                if (value != null)
                {
                    GoogleAppsAccessToken = ConfigurationHelpers.Encrypt(value);
                }
                else
                {
                    GoogleAppsAccessToken = default(string);
                }
            }
        }

        public string GoogleAppsRefreshToken { get; set; }

        [XmlIgnore]
        public string GoogleAppsRefreshTokenDecrypted
        {
            get
            {
                if (GoogleAppsRefreshToken != null)
                {
                    return ConfigurationHelpers.Decrypt(GoogleAppsRefreshToken);
                }

                return default(string);
            }

            set
            {
                if (value != null)
                {
                    GoogleAppsRefreshToken = ConfigurationHelpers.Encrypt(value);
                }
                else
                {
                    GoogleAppsRefreshToken = default(string);
                }
            }
        }

        public string GoogleAppsDomainName { get; set; }

        /// <summary>
        /// Reads the stored fields of Current rather than of this instance. It only requires that
        /// the client ID, secret and access code are non-null, so empty strings also count as
        /// available.
        /// </summary>
        public bool IsGoogleAppsAuthInfoAvailable
        {
            get
            {
                return Current.GoogleAppsClientId != null
                    && Current.GoogleAppsClientSecret != null
                    && Current.GoogleAppsAccessCode != null;
            }
        }

        /// <summary>
        /// Serializes this instance to FileName as indented UTF-16 XML under the in-process lock
        /// and the global mutex. Both are reentrant for the owning thread, which the empty-file
        /// retry below depends on.
        /// </summary>
        public void SaveChanges()
        {
            lock (syncRoot)
            {
                try
                {
                    // An abandoned mutex still passes ownership to this thread, so the exception
                    // is reported and the save continues.
                    fileAccessMutex.WaitOne(5000);
                }
                catch (AbandonedMutexException ex)
                {
                    SentryHelper.CaptureHandledException(ex);
                }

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
                    // FileMode.Create truncates any existing file before the write starts.
                    using (var configStream = new FileStream(FileName, FileMode.Create))
                    {
                        using (var xmlWriter = XmlWriter.Create(configStream, xmlSettings))
                        {
                            var ns = new XmlSerializerNamespaces();
                            // The empty prefix mapping keeps the xsi and xsd namespace
                            // declarations off the root element.
                            ns.Add(string.Empty, string.Empty);

                            var xmlSerializer = new XmlSerializer(GetType());
                            xmlSerializer.Serialize(xmlWriter, this, ns);

                            xmlWriter.Flush();
                            xmlWriter.Close();
                        }
                    }

                    var fileInfo = new FileInfo(FileName);
                    // A zero-length file is deleted and the save runs again, nested inside the
                    // lock and mutex already held.
                    if (fileInfo.Length == 0)
                    {
                        File.Delete(FileName);
                        this.SaveChanges();
                    }
                }
                catch (XmlException)
                {
                    // Unlike load failures, write failures are not reported. The file is deleted
                    // so no truncated copy remains, and the next fresh load starts empty.
                    if (File.Exists(FileName))
                    {
                        File.Delete(FileName);
                    }
                }
                catch (IOException)
                {
                    if (File.Exists(FileName))
                    {
                        File.Delete(FileName);
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    if (File.Exists(FileName))
                    {
                        File.Delete(FileName);
                    }
                }
                finally
                {
                    try
                    {
                        // Throws ApplicationException when this thread does not own the mutex,
                        // such as after the 5-second wait timed out. Ignoring it lets the lock
                        // release normally.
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
