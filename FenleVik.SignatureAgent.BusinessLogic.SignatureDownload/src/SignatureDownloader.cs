using System;
using System.IO;
using System.Net;

using FenleVik.SignatureAgent.BusinessLogic;

using Microsoft.Exchange.WebServices.Data;

namespace FenleVik.SignatureAgent.BusinessLogic.SignatureDownload
{
    /// <summary>
    /// Downloads email signatures from the FenleVik Apps service.
    /// </summary>
    public class SignatureDownloader
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SignatureDownloader"/> class.
        /// </summary>
        /// <param name="signatureDownloadUrl">
        /// The signature download URL.
        /// </param>
        /// <param name="office365EmailAddress">
        /// The Office 365 email address to login with.
        /// </param>
        /// <param name="office365Password">
        /// The Office 365 password to login with.
        /// </param>
        public SignatureDownloader(string signatureDownloadUrl, string office365EmailAddress, string office365Password)
        {
            this.SignatureDownloadUrl = signatureDownloadUrl;
            this.Office365EmailAddress = office365EmailAddress;
            this.Office365Password = office365Password;
        }

        /// <summary>
        /// Gets or sets the signature download URL.
        /// </summary>
        public string SignatureDownloadUrl { get; set; }

        /// <summary>
        /// Gets or sets the Office 365 email address to login with.
        /// </summary>
        public string Office365EmailAddress { get; set; }

        /// <summary>
        /// Gets or sets the Office 365 password to login with.
        /// </summary>
        public string Office365Password { get; set; }

        /// <summary>
        /// Gets or sets the server time at which the download last occurred.
        /// </summary>
        public DateTime LastDownloadServerTime { get; set; }

        /// <summary>
        /// Downloads and extracts the email signatures.
        /// </summary>
        /// <param name="downloadAll">
        /// True to download all signatures or false to only download signatures that have been modified since the last download.
        /// </param>
        /// <returns>
        /// A list of errors that occurred while trying to set Office 365 signatures. Null if no errors occurred.
        /// </returns>
        public string[] DownloadSignatures(bool downloadAll)
        {
            string zipFileName = null;
            try
            {
                zipFileName = Path.GetTempFileName();

                // Convert to the correct format for passing on the querystring.
                string url;
                if (!downloadAll && AgentConfiguration.Current.LastDownloadServerTime != null)
                {
                    url = this.SignatureDownloadUrl + "?lastModified=" + AgentConfiguration.Current.LastDownloadServerTime.Value.ToString("yyyy-MM-dd'%20'HH:mm:ss");
                }
                else
                {
                    url = this.SignatureDownloadUrl;
                }

                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var request = (HttpWebRequest)WebRequest.Create(url);

                request.UseDefaultCredentials = true;

                request.UserAgent = AppConfiguration.UserAgent;
                using WebResponse response = request.GetResponse();
                var responseStream = response.GetResponseStream();

                if (responseStream is not null)
                {
                    using (FileStream tempStream = new FileStream(zipFileName, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                    {
                        responseStream.CopyTo(tempStream);
                        tempStream.Position = 0;
                        var signatureDownloadParser = new SignatureDownloadParser(tempStream);
                        signatureDownloadParser.Extract(AgentConfiguration.Current.SignatureFilesFolder, null, null);
                        if (signatureDownloadParser.LastDownloadServerTime != null)
                        {
                            this.LastDownloadServerTime = (DateTime)signatureDownloadParser.LastDownloadServerTime;
                        }

                        if (!string.IsNullOrEmpty(this.Office365EmailAddress) && !string.IsNullOrEmpty(this.Office365Password))
                        {
                            return this.PushToOffice365();
                        }
                    }
                }
            }
            finally
            {
                if (zipFileName is not null && File.Exists(zipFileName))
                {
                    File.Delete(zipFileName);
                }
            }

            return null;
        }

        /// <summary>
        /// Pushes existing signatures to Office 365.
        /// </summary>
        /// <returns>
        /// A list of errors that occurred while trying to set Office 365 signatures. Null if no errors occurred.
        /// </returns>
        public string[] PushToOffice365()
        {
            var o365Service = new Office365Service(AgentConfiguration.Current.Office365EmailAddress, AgentConfiguration.Current.Office365PasswordDecrypted);

            try
            {
                var users = o365Service.GetMailboxes();
                var errors = new System.Collections.Generic.List<string>();
                if (users is not null)
                {
                    foreach (var user in users)
                    {
                        var useraccount = user.Replace("@", "-at-");
                        var filenameHtml = Path.Combine(AgentConfiguration.Current.SignatureFilesFolder, useraccount, "signature.htm");
                        var filenameText = Path.Combine(AgentConfiguration.Current.SignatureFilesFolder, useraccount, "signature.txt");
                        
                        if (File.Exists(filenameHtml) && File.Exists(filenameText))
                        {
                            string signatureHtml;
                            using (var streamHtml = new StreamReader(filenameHtml))
                            {
                                signatureHtml = streamHtml.ReadToEnd();
                            }

                            string signatureText;
                            using (var streamText = new StreamReader(filenameText))
                            {
                                signatureText = streamText.ReadToEnd();
                            }
                            
                            try
                            {
                                o365Service.SetSignatures(user, signatureHtml, signatureText);
                            }
                            catch (ServiceRequestException)
                            {
                                string errorMessage = string.Format("Could not set the Office 365 signature on mailbox <{0}>. Check that you have full permission to this mailbox.", user);
                                errors.Add(errorMessage);
                            }
                            catch (ServiceResponseException)
                            {
                                string errorMessage = string.Format("Could not set the Office 365 signature on mailbox <{0}>. Check that you have full permission to this mailbox.", user);
                                errors.Add(errorMessage);
                            }                            
                        }
                    }

                    return errors.ToArray();
                }
                else
                {
                    string errorMessage = "Could find any Office 365 mailboxes to set the signature on. Check that you have full permission to the mailboxes.";
                    errors.Add(errorMessage);
                    return errors.ToArray();
                }
            }
            catch (ServiceRequestException requestException)
            {
                throw new WebException("Could not sync any signatures to Office 365. Check that the Office 365 account is a member of the Discovery Management RBAC Role in the Exchange Administration settings. Details:\r\n" + requestException.Message, requestException);
            }
            catch (ServiceResponseException responseException)
            {
                throw new WebException("Could not sync any signatures to Office 365. Check that the Office 365 account is a member of the Discovery Management RBAC Role in the Exchange Administration settings. Details:\r\n" + responseException.Message, responseException);
            }
        }
    }
}
