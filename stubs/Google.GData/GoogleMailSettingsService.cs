// Stand-in for the Google Data API's mail settings service and Google's settings server: each
// signature is kept as <domain>/<user>.htm under the folder that the environment setting
// FENLEVIK_GMAIL_ROOT names; a request without the access token issued for its code is refused.
using System;
using System.IO;
using System.Net;
using Google.GData.Client;

namespace Google.GData.Apps.GoogleMailSettings
{
    public class GoogleMailSettingsService
    {
        private readonly string domain;

        public GoogleMailSettingsService(string domain, string applicationName)
        {
            this.domain = domain;
        }

        public GOAuth2RequestFactory RequestFactory { get; set; }

        private string SignatureFile(string userName)
        {
            var parameters = RequestFactory?.Parameters;
            if (parameters == null || string.IsNullOrEmpty(parameters.AccessToken) || parameters.AccessToken != OAuthUtil.Token("access", parameters))
            {
                throw new WebException("The remote server returned an error: (401) Unauthorized.");
            }

            var root = Environment.GetEnvironmentVariable("FENLEVIK_GMAIL_ROOT") ?? Path.Combine(Path.GetTempPath(), "gmail-settings");
            return Path.Combine(root, domain, userName + ".htm");
        }

        public string RetrieveSignature(string userName)
        {
            var file = SignatureFile(userName);
            return File.Exists(file) ? File.ReadAllText(file) : string.Empty;
        }

        public void UpdateSignature(string userName, string signature)
        {
            var file = SignatureFile(userName);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, signature);
        }
    }
}
