namespace FenleVik.SignatureAgent.BusinessLogic
{
    using System;

    /// <summary>
    /// Wraps an SMTP recipient address in order to make certain operations easier.
    /// </summary>
    public class EmailRecipientWrapper
    {
        private readonly string smtpAddress;

        private string domain;

        /// <summary>
        /// Initializes a new instance of the <see cref="EmailRecipientWrapper"/> class.
        /// </summary>
        /// <param name="smtpAddress">The SMTP address.</param>
        public EmailRecipientWrapper(string smtpAddress)
        {
            this.smtpAddress = smtpAddress;
        }

        /// <summary>
        /// Gets the domain of the recipient, if it can be determined.
        /// </summary>
        /// <value>The domain.</value>
        public string Domain
        {
            get
            {
                if (this.domain == null && !string.IsNullOrEmpty(this.smtpAddress))
                {
                    int atPos = this.smtpAddress.IndexOf('@');
                    if (atPos >= 0)
                    {
                        this.domain = this.smtpAddress.Substring(atPos + 1, this.smtpAddress.Length - atPos - 1);
                    }
                }

                return this.domain;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this  is internal.
        /// </summary>
        /// <value>
        /// <c>true</c> if internal; otherwise, <c>false</c>.
        /// </value>
        public bool IsInternal
        {
            get
            {
                return this.Domain == null || AgentConfiguration.Current.InternalDomains.Contains(this.Domain.ToLower());
            }
        }
    }
}
