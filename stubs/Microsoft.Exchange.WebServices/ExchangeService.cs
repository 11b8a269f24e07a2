// Stand-in for the EWS Managed API's ExchangeService and credentials, and for the Office 365 mailbox
// server it talks to: each mailbox is a folder named by its address under the folder that the
// environment setting FENLEVIK_EWS_ROOT names. An empty password or token is refused, and so is a
// password other than the one in the signed-in mailbox's password.txt, when it has one.
using System;
using System.IO;
using System.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion
    {
        Exchange2013_SP1
    }

    public abstract class ExchangeCredentials
    {
        internal abstract bool IsAccepted(string root);
    }

    public class WebCredentials : ExchangeCredentials
    {
        private readonly string userName;
        private readonly string password;

        public WebCredentials(string userName, string password)
        {
            this.userName = userName;
            this.password = password;
        }

        internal override bool IsAccepted(string root)
        {
            var passwordFile = Path.Combine(root, userName ?? string.Empty, "password.txt");
            return !string.IsNullOrEmpty(userName) && !string.IsNullOrEmpty(password)
                && (!File.Exists(passwordFile) || File.ReadAllText(passwordFile).Trim() == password);
        }
    }

    public class OAuthCredentials : ExchangeCredentials
    {
        private readonly string token;

        public OAuthCredentials(string token)
        {
            this.token = token;
        }

        internal override bool IsAccepted(string root) => !string.IsNullOrEmpty(token);
    }

    public class ExchangeService
    {
        /// <summary>
        /// The requested version is dropped here, and Url and PreAuthenticate are never read: every
        /// call is answered from the mailbox folders under Root, whereas the EWS ExchangeService
        /// sends each request to the server at Url.
        /// </summary>
        public ExchangeService(ExchangeVersion requestedServerVersion)
        {
        }

        public bool PreAuthenticate { get; set; }

        public Uri Url { get; set; }

        public ExchangeCredentials Credentials { get; set; }

        internal static string Root =>
            Environment.GetEnvironmentVariable("FENLEVIK_EWS_ROOT") ?? Path.Combine(Path.GetTempPath(), "ews-mailboxes");

        /// <summary>The folder of a mailbox the signed-in account may open.</summary>
        internal string MailboxFolder(string mailbox)
        {
            Authenticate();
            var folder = Path.Combine(Root, mailbox);
            if (!Directory.Exists(folder))
            {
                throw new ServiceResponseException("The SMTP address has no mailbox associated with it.");
            }
            if (File.Exists(Path.Combine(folder, "denied")))
            {
                throw new ServiceResponseException("Access is denied. Check credentials and try again.");
            }
            return folder;
        }

        private void Authenticate()
        {
            if (Credentials == null || !Credentials.IsAccepted(Root))
            {
                throw new ServiceRequestException("The request failed. The remote server returned an error: (401) Unauthorized.");
            }
        }

        /// <summary>
        /// expandGroupMembership is ignored in this stub, whereas EWS expands the members of
        /// distribution groups when it is true.
        /// </summary>
        public GetSearchableMailboxesResponse GetSearchableMailboxes(string searchFilter, bool expandGroupMembership)
        {
            Authenticate();
            return new GetSearchableMailboxesResponse
            {
                SearchableMailboxes = Directory.GetDirectories(Root)
                    .Select(folder => new SearchableMailbox { SmtpAddress = Path.GetFileName(folder) })
                    .Where(mailbox => mailbox.SmtpAddress.Contains(searchFilter ?? string.Empty))
                    .ToArray()
            };
        }
    }

    public class GetSearchableMailboxesResponse
    {
        public SearchableMailbox[] SearchableMailboxes { get; internal set; }
    }

    public class SearchableMailbox
    {
        public string SmtpAddress { get; internal set; }
    }

    public class ServiceRequestException : Exception
    {
        public ServiceRequestException(string message)
            : base(message)
        {
        }
    }

    public class ServiceResponseException : Exception
    {
        public ServiceResponseException(string message)
            : base(message)
        {
        }
    }
}
