// Stand-in for Exchange's transport API (it ships only with Exchange): the routing agent types that
// the signature agent uses, and what the host's part needs to raise the categorized-message event.
using System.Collections.Generic;
using System.IO;
using Microsoft.Exchange.Data.Transport.Email;

namespace Microsoft.Exchange.Data.Transport
{
    /// <summary>
    /// This SmtpServer has no members, unlike Exchange's, which gives agents the address book and
    /// accepted domains.
    /// </summary>
    public class SmtpServer
    {
    }

    public class MailItem
    {
        public MailItem(EmailMessage message)
        {
            Message = message;
        }

        public EmailMessage Message { get; }
    }
}

namespace Microsoft.Exchange.Data.Transport.Routing
{
    public delegate void CategorizedMessageEventHandler(CategorizedMessageEventSource source, QueuedMessageEventArgs e);

    public class CategorizedMessageEventSource
    {
    }

    public class QueuedMessageEventArgs
    {
        public QueuedMessageEventArgs(MailItem mailItem)
        {
            MailItem = mailItem;
        }

        public MailItem MailItem { get; }
    }

    public abstract class RoutingAgent
    {
        protected event CategorizedMessageEventHandler OnCategorizedMessage;

        /// <summary>Raises the categorized-message event, as Exchange's transport service does for each message.</summary>
        public void RaiseCategorizedMessage(MailItem mailItem)
        {
            // Exchange's RoutingAgent has no such public method; here the host calls it, and each
            // call passes a new, empty event source.
            OnCategorizedMessage?.Invoke(new CategorizedMessageEventSource(), new QueuedMessageEventArgs(mailItem));
        }
    }

    public abstract class RoutingAgentFactory
    {
        public abstract RoutingAgent CreateAgent(SmtpServer server);
    }
}

namespace Microsoft.Exchange.Data.Transport.Email
{
    public enum BodyFormat
    {
        None,
        Text,
        Rtf,
        Html
    }

    public class EmailRecipient
    {
        public EmailRecipient(string displayName, string smtpAddress)
        {
            DisplayName = displayName;
            SmtpAddress = smtpAddress;
        }

        public string DisplayName { get; }

        public string SmtpAddress { get; }
    }

    public class EmailRecipientCollection : List<EmailRecipient>
    {
    }

    public class EmailMessage
    {
        public EmailRecipient Sender { get; set; }

        public EmailRecipientCollection To { get; } = new EmailRecipientCollection();

        public EmailRecipientCollection Cc { get; } = new EmailRecipientCollection();

        public EmailRecipientCollection Bcc { get; } = new EmailRecipientCollection();

        public string MessageId { get; set; }

        public string MapiMessageClass { get; set; } = "IPM.Note";

        public bool IsSystemMessage { get; set; }

        public Body Body { get; set; }
    }

    public class Body
    {
        private byte[] content;

        public Body(BodyFormat bodyFormat, string charsetName, byte[] content)
        {
            BodyFormat = bodyFormat;
            CharsetName = charsetName;
            this.content = content;
        }

        public BodyFormat BodyFormat { get; }

        public string CharsetName { get; }

        public Stream GetContentReadStream() => new MemoryStream(content, false);

        /// <summary>Gets a stream whose content replaces the body when it is closed.</summary>
        public Stream GetContentWriteStream() => new ContentWriteStream(this);

        private class ContentWriteStream : MemoryStream
        {
            private Body body;

            public ContentWriteStream(Body body)
            {
                this.body = body;
            }

            protected override void Dispose(bool disposing)
            {
                if (body != null)
                {
                    body.content = ToArray();
                    body = null;
                }
                base.Dispose(disposing);
            }
        }
    }
}
