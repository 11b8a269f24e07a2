// Calls the business-logic libraries as a user-side signature deployment client would, one command word per job.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FenleVik.SignatureAgent.BusinessLogic;
using FenleVik.SignatureAgent.BusinessLogic.SignatureDownload;
using Microsoft.Identity.Client;

internal static class Program
{
    private const string Usage = @"Usage: DeploymentToolExample
  validate <email> [<other email>]
  download <email> [<signature name>]
  trust-images
  google-url <client id> <secret>
  google-token <client id> <secret> <code>
  push office365 <email> <admin address> <password> [<signature name>]
  push google <email> [<signature name>]
  token-cache [clear]";

    /// <summary>
    /// The when guards check the argument count; too few arguments fall through to default, which
    /// prints the usage and returns 2.
    /// </summary>
    private static int Main(string[] args)
    {
        // This is the shared settings instance; commands put the email address into it before
        // calling the library.
        var settings = DeploymentToolConfiguration.Current;
        switch (args.FirstOrDefault())
        {
            case "validate" when args.Length > 1:
                settings.EmailAddress = args[1];
                Console.WriteLine("Validate: " + (settings.Validate()?.ErrorMessage ?? "valid"));
                // ElementAtOrDefault gives null when no second address is given.
                var other = DeploymentToolConfiguration.ValidateSecondarySignatures(args.ElementAtOrDefault(2), CloudDeploymentMode.None);
                Console.WriteLine("ValidateSecondarySignatures: " + (other?.ErrorMessage ?? "valid"));
                return 0;
            case "download" when args.Length > 1:
                settings.EmailAddress = args[1];
                var downloader = new UserSignatureDownloader();
                Console.WriteLine("CanDownload: " + downloader.CanDownload());
                // The signature name is null when omitted. The folder listing and the second
                // CanDownload show what the download recorded.
                downloader.DownloadSignature(args[1], args.ElementAtOrDefault(2));
                foreach (var file in Directory.GetFiles(UserSignatureDownloader.SignatureFilesFolder))
                {
                    Console.WriteLine("  " + file);
                }
                Console.WriteLine("LastDownloadServerTime {0}, LastDownloadLocalTime {1}, IsFirstRun {2}",
                    settings.LastDownloadServerTime, settings.LastDownloadLocalTime, settings.IsFirstRun);
                Console.WriteLine("CanDownload again: " + downloader.CanDownload());
                return 0;
            case "trust-images":
                UserSignatureDownloader.TrustStationeryCentralImages();
                Console.WriteLine("Trusted image domains set when trustStationeryCentralImages is on.");
                return 0;
            case "google-url" when args.Length > 2:
                Console.WriteLine(GoogleAppsService.GetAuthorizationUrl(args[1], args[2]));
                return 0;
            case "google-token" when args.Length > 3:
                Console.WriteLine("SetAccessToken: " + GoogleAppsService.SetAccessToken(args[1], args[2], args[3]));
                return 0;
            case "push" when args.Length > 4 && args[1] == "office365":
                // For "push office365 <email> <admin> <password> [name]", the admin address and
                // password go to Office365Service, and the user's email and optional name go to
                // PushToCloudService.
                var pushed = new UserSignatureDownloader().PushToCloudService(new Office365Service(args[3], args[4]), args[2], args.ElementAtOrDefault(5));
                Console.WriteLine("PushToCloudService: " + pushed);
                return 0;
            case "push" when args.Length > 2 && args[1] == "google":
                Console.WriteLine("PushToCloudService: " + new UserSignatureDownloader().PushToCloudService(new GoogleAppsService(), args[2], args.ElementAtOrDefault(3)));
                return 0;
            case "token-cache":
                // "clear" removes the cached token and returns without signing in.
                if (args.ElementAtOrDefault(1) == "clear")
                {
                    AzureTokenCacheHelper.ClearCachedToken();
                    Console.WriteLine("Cached token cleared.");
                    return 0;
                }
                // Instance discovery is turned off, and every HTTP request MSAL makes goes to
                // SignInStandIn, so the token comes from that handler.
                var application = ConfidentialClientApplicationBuilder.Create("11111111-2222-3333-4444-555555555555")
                    .WithClientSecret("example-secret")
                    .WithAuthority("https://login.microsoftonline.com/example.onmicrosoft.com")
                    .WithInstanceDiscovery(false)
                    .WithHttpClientFactory(new SignInStandIn())
                    .Build();
                // Serialization is hooked up before the first acquisition so that the token goes
                // through AzureTokenCacheHelper's storage. TokenSource then shows whether MSAL
                // took the token from its cache or from the sign-in handler.
                AzureTokenCacheHelper.EnableSerialization(application.AppTokenCache);
                var result = application.AcquireTokenForClient(new[] { "https://outlook.office365.com/.default" }).ExecuteAsync().Result;
                Console.WriteLine("Token {0} from {1}", result.AccessToken, result.AuthenticationResultMetadata.TokenSource);
                return 0;
            default:
                Console.Error.WriteLine(Usage);
                return 2;
        }
    }

    /// <summary>
    /// A plain stand-in for Microsoft's sign-in service, handed to MSAL through its HTTP client
    /// factory hook: it answers each token request with a new bearer token.
    /// </summary>
    private class SignInStandIn : HttpMessageHandler, IMsalHttpClientFactory
    {
        /// <summary>
        /// Passing false for disposeHandler keeps this handler usable after MSAL disposes a client
        /// it got from here.
        /// </summary>
        public HttpClient GetHttpClient() => new HttpClient(this, false);

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Console.WriteLine("Sign-in stand-in asked: " + request.RequestUri);
            // A new GUID for each request gives each request a different token, valid for 3600
            // seconds.
            var token = "token-" + Guid.NewGuid().ToString("N");
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent($"{{\"token_type\":\"Bearer\",\"expires_in\":3600,\"access_token\":\"{token}\"}}", Encoding.UTF8, "application/json")
            });
        }
    }
}
