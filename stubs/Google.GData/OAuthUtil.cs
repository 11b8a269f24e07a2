// Stand-in for the Google Data API's OAuth 2.0 helpers and for Google's sign-in server: the
// authorization URL is built from the parameters; an access code is exchanged for tokens derived
// from it, and an empty code is refused as the server would refuse it.
using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Google.GData.Client
{
    public class OAuth2Parameters
    {
        public string AuthUri { get; set; } = "https://accounts.google.com/o/oauth2/auth";

        public string ClientId { get; set; }

        public string ClientSecret { get; set; }

        public string RedirectUri { get; set; }

        public string Scope { get; set; }

        public string AccessCode { get; set; }

        public string AccessToken { get; set; }

        public string RefreshToken { get; set; }
    }

    public static class OAuthUtil
    {
        public static string CreateOAuth2AuthorizationUrl(OAuth2Parameters parameters)
        {
            return parameters.AuthUri
                + "?access_type=offline&response_type=code"
                + "&client_id=" + Uri.EscapeDataString(parameters.ClientId ?? string.Empty)
                + "&redirect_uri=" + Uri.EscapeDataString(parameters.RedirectUri ?? string.Empty)
                + "&scope=" + Uri.EscapeDataString(parameters.Scope ?? string.Empty);
        }

        public static void GetAccessToken(OAuth2Parameters parameters)
        {
            if (string.IsNullOrEmpty(parameters.AccessCode) || string.IsNullOrEmpty(parameters.ClientId))
            {
                throw new WebException("The remote server returned an error: (400) Bad Request.");
            }

            // Here the tokens are a SHA-256 hash of kind, client ID and code, made locally; the
            // Google Data library instead posts the code to Google's token endpoint.
            parameters.AccessToken = Token("access", parameters);
            parameters.RefreshToken = Token("refresh", parameters);
        }

        internal static string Token(string kind, OAuth2Parameters parameters)
        {
            using (var sha256 = SHA256.Create())
            {
                var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(kind + "|" + parameters.ClientId + "|" + parameters.AccessCode));
                return Convert.ToBase64String(hash).TrimEnd('=');
            }
        }
    }

    public class GOAuth2RequestFactory
    {
        public GOAuth2RequestFactory(string service, string applicationName, OAuth2Parameters parameters)
        {
            Parameters = parameters;
        }

        internal OAuth2Parameters Parameters { get; }
    }
}
