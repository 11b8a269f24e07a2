/*
 * Reads the program's appConfiguration section through a lazily created, process-wide instance.
 * Each property reads and writes the base section's indexer under its attribute name, and a
 * declared DefaultValue applies when the attribute is absent. Configuration opens the program's
 * own config file separately, and UserAgent builds a product/version string from the assembly.
 * AgentConfiguration and ConfigurationHelpers read IsUserMode from DefaultInstance to choose their
 * folder and encryption scope.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace FenleVik.SignatureAgent.BusinessLogic
{
    /// <summary>
    /// The program's <c>appConfiguration</c> section; defaults apply when the program's config file has none.
    /// </summary>
    public class AppConfiguration : ConfigurationSection
    {
        private static AppConfiguration defaultInstance;
        private static System.Configuration.Configuration configuration;
        private static readonly object syncRoot = new object();

        public static AppConfiguration DefaultInstance
        {
            get
            {
                if (defaultInstance == null)
                {
                    lock (syncRoot)
                    {
                        if (defaultInstance == null)
                        {
                            // GetSection gives null when the config file declares no such section.
                            // The new instance then answers each property that has a DefaultValue
                            // with that default, for example IsUserMode false and
                            // DefaultAddressPolicy Always.
                            var temp = (AppConfiguration)ConfigurationManager.GetSection("appConfiguration") ?? new AppConfiguration();
                            // The built section becomes visible to other threads before the
                            // reference is published.
                            Thread.MemoryBarrier();
                            defaultInstance = temp;
                        }
                    }
                }

                return defaultInstance;
            }
        }

        /// <summary>
        /// Gets the program's own configuration file.
        /// </summary>
        public static System.Configuration.Configuration Configuration
        {
            get
            {
                if (configuration == null)
                {
                    // Maps to the running AppDomain's config file path, so saving the returned
                    // object writes that file.
                    var fileMap = new ExeConfigurationFileMap { ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile };
                    configuration = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
                }

                return configuration;
            }
        }

        /// <summary>
        /// Gets the user agent sent to the signature service, as product/version.
        /// </summary>
        public static string UserAgent
        {
            get
            {
                var assembly = typeof(AppConfiguration).Assembly;
                var product = assembly.GetCustomAttributes(false).OfType<AssemblyProductAttribute>().FirstOrDefault()?.Product;
                var version = assembly.GetName().Version;
                return $"{product}/{version.Major}.{version.Minor}.{version.Build}";
            }
        }

        [ConfigurationProperty("isUserMode", IsRequired = false, DefaultValue = false)]
        public bool IsUserMode
        {
            get => (bool)this["isUserMode"];
            set => this["isUserMode"] = value;
        }

        [ConfigurationProperty("ravenDsn", IsRequired = false)]
        public string RavenDsn
        {
            get => (string)this["ravenDsn"];
            set => this["ravenDsn"] = value;
        }

        [ConfigurationProperty("defaultAddressPolicy", IsRequired = false, DefaultValue = DefaultAddressPolicy.Always)]
        public DefaultAddressPolicy DefaultAddressPolicy
        {
            get => (DefaultAddressPolicy)this["defaultAddressPolicy"];
            set => this["defaultAddressPolicy"] = value;
        }

        [ConfigurationProperty("trustStationeryCentralImages", IsRequired = false, DefaultValue = false)]
        public bool TrustStationeryCentralImages
        {
            get => (bool)this["trustStationeryCentralImages"];
            set => this["trustStationeryCentralImages"] = value;
        }

        [ConfigurationProperty("ignoreProfileEmailAddress", IsRequired = false, DefaultValue = false)]
        public bool IgnoreProfileEmailAddress
        {
            get => (bool)this["ignoreProfileEmailAddress"];
            set => this["ignoreProfileEmailAddress"] = value;
        }

        /// <summary>
        /// Sections from GetSection are read-only by default, and their setters would throw;
        /// returning false lets the setters change DefaultInstance.
        /// </summary>
        public override bool IsReadOnly()
        {
            return false;
        }
    }
}
