/*
 * Finds the assembly that stands for the running application and reads its name, version and
 * assembly-level attributes, caching each value in a static field after the first successful read.
 * EntryAssembly is the root that all other properties go through, either directly by reading
 * custom attributes or through AssemblyName. It tries the process entry assembly first, then the
 * assembly of the current System.Web application instance, and then the calling assembly. Nothing
 * is locked, so concurrent first reads may each do the lookup; the last write wins.
 */
using System;
using System.Linq;
using System.Reflection;

namespace FenleVik.SignatureAgent.AutoUpdate
{
    /// <summary>
    /// Provides basic information about an application.
    /// </summary>
    public static class AppInformation
    {
        /// <summary>
        /// Result of the lookup in EntryAssembly; null means it has not run yet or the setter was
        /// given null.
        /// </summary>
        private static Assembly entryAssembly;
        private static AssemblyName assemblyName;
        /// <summary>
        /// The attribute-backed caches stay null when the attribute is absent, so each later read
        /// repeats the attribute search.
        /// </summary>
        private static string productName;
        private static Version version;
        private static string copyright;
        private static string company;
        private static string description;
        private static string title;

        /// <summary>
        /// Gets or sets the entry assembly.
        /// </summary>
        /// <value>The entry assembly.</value>
        public static Assembly EntryAssembly
        {
            get
            {
                if (entryAssembly == null)
                {
                    entryAssembly = Assembly.GetEntryAssembly();
                    // GetEntryAssembly returns null when the process was not started from a
                    // managed executable, for example when code is hosted by ASP.NET.
                    if (entryAssembly == null)
                    {
                        // The "System.Web, " prefix (name, then a comma before the version part)
                        // matches only the System.Web assembly itself and not assemblies such as
                        // System.Web.Extensions.
                        var systemWeb = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName.StartsWith("System.Web, "));
                        if (systemWeb != null)
                        {
                            // we're in a web application
                            var httpApplicationType = systemWeb.GetType("System.Web.HttpContext");
                            if (httpApplicationType != null)
                            {
                                // HttpContext.Current is read through reflection, so this library
                                // needs no compile-time reference to System.Web; it is null when
                                // no request is being handled on this thread.
                                object httpContext = httpApplicationType.GetProperty("Current", BindingFlags.Static | BindingFlags.Public).GetValue(null, null);
                                if (httpContext != null)
                                {
                                    object httpApplication = httpApplicationType.GetProperty("ApplicationInstance", BindingFlags.Public | BindingFlags.Instance).GetValue(httpContext, null);
                                    if (httpApplication != null)
                                    {
                                        var type = httpApplication.GetType();
                                        var baseTypeAssembly = type?.BaseType?.Assembly;
                                        // If the instance's base type is declared in System.Web,
                                        // the instance type itself is the application's class and
                                        // its assembly is used; otherwise the base type is taken
                                        // as the application's class.
                                        if (baseTypeAssembly == systemWeb)
                                        {
                                            entryAssembly = type?.Assembly;
                                        }
                                        else
                                        {
                                            entryAssembly = baseTypeAssembly;
                                        }
                                    }
                                }
                            }
                        }
                        
                        // Reached when there is no web context or any step above produced null.
                        if (entryAssembly == null)
                        {
                            // GetCallingAssembly returns the assembly of the method that called
                            // this getter, which is this library itself when the call comes
                            // through AssemblyName or another property of this class.
                            entryAssembly = Assembly.GetCallingAssembly();
                        }
                    }
                }
                return entryAssembly;
            }
            // Replaces only this cache; AssemblyName, Version and the attribute values already
            // cached keep their earlier values, so set this before reading any of them.
            set => entryAssembly = value;
        }

        internal static AssemblyName AssemblyName
        {
            get
            {
                if (assemblyName == null)
                {
                    // Read once from EntryAssembly; Version is then taken from this cached name.
                    assemblyName = EntryAssembly.GetName();
                }
                return assemblyName;
            }
        }

        /// <summary>
        /// Gets the name of the product.
        /// </summary>
        /// <value>The name of the product.</value>
        public static string ProductName
        {
            get
            {
                if (productName == null)
                {
                    // Takes the first AssemblyProductAttribute; HttpClientFactory builds the
                    // default User-Agent from this value.
                    var productAttribute = EntryAssembly.GetCustomAttributes(false).OfType<AssemblyProductAttribute>().FirstOrDefault();
                    if (productAttribute != null)
                    {
                        productName = productAttribute.Product;
                    }
                }
                return productName;
            }
        }

        /// <summary>
        /// Gets the version.
        /// </summary>
        /// <value>The version.</value>
        public static Version Version
        {
            get
            {
                if (version == null)
                {
                    version = AssemblyName.Version;
                }
                return version;
            }
        }

        /// <summary>
        /// Gets the copyright.
        /// </summary>
        /// <value>The copyright.</value>
        public static string Copyright
        {
            get
            {
                if (copyright == null)
                {
                    var copyrightAttribute = EntryAssembly.GetCustomAttributes(false).OfType<AssemblyCopyrightAttribute>().FirstOrDefault();
                    if (copyrightAttribute != null)
                    {
                        copyright = copyrightAttribute.Copyright;
                    }
                }
                return copyright;
            }
        }

        /// <summary>
        /// Gets the company.
        /// </summary>
        /// <value>The company.</value>
        public static string Company
        {
            get
            {
                if (company == null)
                {
                    var companyAttribute = EntryAssembly.GetCustomAttributes(false).OfType<AssemblyCompanyAttribute>().FirstOrDefault();
                    if (companyAttribute != null)
                    {
                        company = companyAttribute.Company;
                    }
                }
                return company;
            }
        }

        /// <summary>
        /// Gets the description.
        /// </summary>
        /// <value>The description.</value>
        public static string Description
        {
            get
            {
                if (description == null)
                {
                    var descriptionAttribute = EntryAssembly.GetCustomAttributes(false).OfType<AssemblyDescriptionAttribute>().FirstOrDefault();
                    if (descriptionAttribute != null)
                    {
                        description = descriptionAttribute.Description;
                    }
                }
                return description;
            }
        }

        /// <summary>
        /// Gets the title.
        /// </summary>
        /// <value>The title.</value>
        public static string Title
        {
            get
            {
                if (title == null)
                {
                    var titleAttribute = EntryAssembly.GetCustomAttributes(false).OfType<AssemblyTitleAttribute>().FirstOrDefault();
                    if (titleAttribute != null)
                    {
                        title = titleAttribute.Title;
                    }
                }
                return title;
            }
        }
    }
}
