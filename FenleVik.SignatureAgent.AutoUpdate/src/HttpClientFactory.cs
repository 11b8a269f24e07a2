/*
 * Builds a new HttpClient for each call, configured from AutoUpdateConfiguration with credentials,
 * a certificate check and a User-Agent header. Callers own the client and dispose it, as
 * GetUpdateInfo and DownloadUpdateWorker do with using blocks.
 */
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace FenleVik.SignatureAgent.AutoUpdate
{
    internal static class HttpClientFactory
    {
        #region Methods

        internal static HttpClient CreateHttpClient()
        {
            // WebRequestHandler implements ICredentials support and exposes HttpWebRequest properties.
            WebRequestHandler webRequestHandler = new WebRequestHandler();

            // Configure credentials used for HTTP authentication (basic authentication and NTLM authentication).
            if (!string.IsNullOrEmpty(AutoUpdateConfiguration.Current.UserName) &&
                !string.IsNullOrEmpty(AutoUpdateConfiguration.Current.Password))
            {
                // Explicit credentials are used only when both user name and password are set, and
                // the domain is added only if it is given.
                NetworkCredential networkCredential;
                if (!string.IsNullOrEmpty(AutoUpdateConfiguration.Current.Domain))
                {
                    networkCredential = new NetworkCredential(
                        AutoUpdateConfiguration.Current.UserName,
                        AutoUpdateConfiguration.Current.Password,
                        AutoUpdateConfiguration.Current.Domain);
                }
                else
                {
                    networkCredential = new NetworkCredential(
                        AutoUpdateConfiguration.Current.UserName,
                        AutoUpdateConfiguration.Current.Password);
                }

                webRequestHandler.Credentials = networkCredential;
            }
            else
            {
                // Otherwise the process user's Windows logon answers NTLM or Negotiate challenges.
                webRequestHandler.UseDefaultCredentials = true;
            }

            // Configure certificate validation for https servers.
            webRequestHandler.ServerCertificateValidationCallback = ValidateCertificate;

            // Create the client
            var userAgent = AutoUpdateConfiguration.Current.UserAgent;
            var appVersion = $"{AppInformation.Version.Major}.{AppInformation.Version.Minor}.{AppInformation.Version.Build}";
            if (string.IsNullOrEmpty(userAgent))
            {
                // With product name "Updater" this gives "Updater/2.3.1"; a missing product
                // attribute leaves the string starting with "/".
                userAgent = AppInformation.ProductName + "/" + appVersion;
            }
            else
            {
                // "Updater/{Version}" becomes "Updater/2.3.1"; text without the placeholder is
                // sent unchanged.
                userAgent = userAgent.Replace("{Version}", appVersion);
            }

            // The collection initializer calls Add, which checks the header value's format and
            // throws FormatException for a malformed User-Agent.
            var httpClient = new HttpClient(webRequestHandler)
            {
                DefaultRequestHeaders =
                {
                    {"User-Agent", userAgent}
                }
            };
            
            return httpClient;
        }

        #endregion

        private static bool ValidateCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // A certificate is accepted only when the chain, the name match and its presence raise
            // no SSL policy error.
            return sslPolicyErrors == SslPolicyErrors.None;
        }
    }
}
