/*
 * Exposes the "autoUpdate" section of the application configuration file as typed properties,
 * loaded once into a process-wide instance. Current loads it with double-checked locking. When the
 * section is absent, Current stays null and each later read tries again. The other classes read
 * URL, credentials, User-Agent and installer arguments from this instance at call time.
 */
using System.Configuration;
using System.Threading;

namespace FenleVik.SignatureAgent.AutoUpdate
{
    public class AutoUpdateConfiguration : ConfigurationSection
    {
        private static AutoUpdateConfiguration current;
        private static readonly object syncRoot = new object();

        public static AutoUpdateConfiguration Current
        {
            get
            {
                if (current == null)
                {
                    lock (syncRoot)
                    {
                        if (current == null)
                        {
                            // GetSection returns null when the configuration file has no
                            // "autoUpdate" section.
                            var temp = (AutoUpdateConfiguration)ConfigurationManager.GetSection("autoUpdate");
                            // The barrier stops the assignment of current from being reordered
                            // before the section is fully built, so readers that skip the lock
                            // never see a partial instance.
                            Thread.MemoryBarrier();
                            current = temp;
                        }
                    }
                }

                return current;
            }
        }

        /// <summary>
        /// The section fails to load when this attribute is missing; GetUpdateInfo parses it with
        /// new Uri.
        /// </summary>
        [ConfigurationProperty("url", IsRequired = true)]
        public string Url
        {
            get => (string)this["url"];
            set => this["url"] = value;
        }

        [ConfigurationProperty("isPlatformSpecific", IsRequired = false)]
        public bool IsPlatformSpecific
        {
            get => (bool)this["isPlatformSpecific"];
            set => this["isPlatformSpecific"] = value;
        }

        /// <summary>
        /// Enabled unless the attribute is set to false; only CheckForUpdateBackground reads it.
        /// </summary>
        [ConfigurationProperty("enableAutoUpdate", IsRequired = false, DefaultValue = true)]
        public bool EnableAutoUpdate
        {
            get => (bool)this["enableAutoUpdate"];
            set => this["enableAutoUpdate"] = value;
        }

        [ConfigurationProperty("userName", IsRequired = false)]
        public string UserName
        {
            get => (string)this["userName"];
            set => this["userName"] = value;
        }

        [ConfigurationProperty("password", IsRequired = false)]
        public string Password
        {
            get => (string)this["password"];
            set => this["password"] = value;
        }

        [ConfigurationProperty("domain", IsRequired = false)]
        public string Domain
        {
            get => (string)this["domain"];
            set => this["domain"] = value;
        }

        [ConfigurationProperty("installerArguments", IsRequired = false)]
        public string InstallerArguments
        {
            get => (string)this["installerArguments"];
            set => this["installerArguments"] = value;
        }

        [ConfigurationProperty("showOptions", IsRequired = false)]
        public bool ShowOptions
        {
            get => (bool)this["showOptions"];
            set => this["showOptions"] = value;
        }

        /// <summary>
        /// May contain the placeholder "{Version}", which HttpClientFactory replaces with the
        /// application's major.minor.build version.
        /// </summary>
        [ConfigurationProperty("userAgent", IsRequired = false)]
        public string UserAgent
        {
            get => (string)this["userAgent"];
            set => this["userAgent"] = value;
        }

        /// <summary>
        /// Returning false lets the setters change values at runtime; sections read through
        /// ConfigurationManager are otherwise read-only and reject changes.
        /// </summary>
        public override bool IsReadOnly()
        {
            return false;
        }
    }
}
