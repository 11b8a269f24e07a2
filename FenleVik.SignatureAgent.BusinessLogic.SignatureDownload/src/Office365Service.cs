using System;
using System.Collections.Generic;
using Microsoft.Exchange.WebServices.Data;

namespace FenleVik.SignatureAgent.BusinessLogic.SignatureDownload
{
    /// <summary>
    /// A service for getting and setting signatures on Office 365 mailboxes.
    /// </summary>
    public class Office365Service : ICloudEmailService
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Office365Service"/> class.
        /// </summary>
        /// <param name="accessToken">
        /// The Office 365 access token.
        /// </param>
        public Office365Service(string accessToken)
        {
            this.AccessToken = accessToken;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Office365Service"/> class.
        /// </summary>
        /// <param name="emailAddress">
        /// The Office 365 email address.
        /// </param>
        /// <param name="password">
        /// The Office 365 password.
        /// </param>
        public Office365Service(string emailAddress, string password)
        {
            this.EmailAddress = emailAddress;
            this.Password = password;
        }

        /// <summary>
        /// Gets the Office 365 email address.
        /// </summary>
        public string EmailAddress { get; }

        /// <summary>
        /// Gets the Office 365 password.
        /// </summary>
        public string Password { get; }

        /// <summary>
        /// Gets the Office 365 access token.
        /// </summary>
        public string AccessToken { get; }

        /// <summary>
        /// Gets a list of the Office 365 email addresses that the current user has access to.
        /// </summary>
        /// <returns>
        /// The Office 365 mailboxes that the authenticated user has permission to.
        /// </returns>
        public IEnumerable<string> GetMailboxes()
        {
            var service = new ExchangeService(ExchangeVersion.Exchange2013_SP1);
            service.PreAuthenticate = true;
            service.Url = new Uri("https://outlook.office365.com/EWS/Exchange.asmx");

            if (this.AccessToken is not null)
            {
                service.Credentials = new OAuthCredentials(this.AccessToken);
            }
            else
            {
                service.Credentials = new WebCredentials(this.EmailAddress, this.Password);
            }

            var searchableMailboxes = service.GetSearchableMailboxes(string.Empty, false);

            foreach (var searchableMailbox in searchableMailboxes.SearchableMailboxes)
            {
                yield return searchableMailbox.SmtpAddress;
            }
        }

        /// <summary>
        /// Sets the email signature for the specified Office 365 mailbox.
        /// </summary>
        /// <param name="emailAddress">
        /// The Office 365 email address.
        /// </param>
        /// <param name="htmlData">
        /// The HTML email signature.
        /// </param>
        /// <param name="textData">
        /// The plain text email signature.
        /// </param>
        /// <returns>
        /// True if the signature was set, false otherwise.
        /// </returns>
        public bool SetSignatures(string emailAddress, string htmlData, string textData)
        {
            var service = new ExchangeService(ExchangeVersion.Exchange2013_SP1);
            service.PreAuthenticate = true;
            service.Url = new Uri("https://outlook.office365.com/EWS/Exchange.asmx");

            if (this.AccessToken is not null)
            {
                service.Credentials = new OAuthCredentials(this.AccessToken);
            }
            else
            {
                service.Credentials = new WebCredentials(this.EmailAddress, this.Password);
            }

            var folder = new FolderId(WellKnownFolderName.Root, emailAddress);
            var boundFolder = Folder.Bind(service, folder);

            // Find the user config data associated with OWA settings
            SearchFilter searchFilter = new SearchFilter.IsEqualTo(ItemSchema.ItemClass, "IPM.Configuration.OWA.UserOptions");
            ItemView itemView = new ItemView(1);
            itemView.Traversal = ItemTraversal.Associated;
            FindItemsResults<Item> findItemResults = boundFolder.FindItems(searchFilter, itemView);
            UserConfiguration userConfiguration;

            // No OWA settings folder exists; create it.
            if (findItemResults is null || findItemResults.Items.Count == 0)
            {
                userConfiguration = new UserConfiguration(service);
                userConfiguration.Save("OWA.UserOptions", folder);
            }

            userConfiguration = UserConfiguration.Bind(
                service,
                "OWA.UserOptions",
                folder,
                UserConfigurationProperties.All);

            var setSignatureText = userConfiguration.Dictionary.ContainsKey("signaturetext");

            if (userConfiguration.Dictionary.ContainsKey("signaturehtml"))
            {
                userConfiguration.Dictionary["signaturehtml"] = htmlData;
            }
            else
            {
                userConfiguration.Dictionary.Add("signaturehtml", htmlData);
            }

            if (setSignatureText)
            {
                userConfiguration.Dictionary["signaturetext"] = textData;
            }
            else
            {
                userConfiguration.Dictionary.Add("signaturetext", textData);
            }

            if (userConfiguration.Dictionary.ContainsKey("autoaddsignature"))
            {
                userConfiguration.Dictionary["autoaddsignature"] = true;
            }
            else
            {
                userConfiguration.Dictionary.Add("autoaddsignature", true);
            }

            if (userConfiguration.Dictionary.ContainsKey("autoaddsignatureonreply"))
            {
                userConfiguration.Dictionary["autoaddsignatureonreply"] = true;
            }
            else
            {
                userConfiguration.Dictionary.Add("autoaddsignatureonreply", true);
            }

            if (userConfiguration.Dictionary.ContainsKey("composemarkup"))
            {
                userConfiguration.Dictionary["composemarkup"] = 0;
            }
            else
            {
                userConfiguration.Dictionary.Add("composemarkup", 0);
            }

            userConfiguration.Update();

            return true;
        }
    }
}
