/*
 * Hooks signature processing into Exchange routing. The constructor subscribes to
 * OnCategorizedMessage, and the handler screens each message against the configured message-class
 * and sender lists before handing it to MessageWrapper.ProcessSignatures. Failures are traced
 * rather than thrown, and each message that passes the screening gets start and finish traces.
 */
using System;
using FenleVik.SignatureAgent.BusinessLogic;
using Microsoft.Exchange.Data.Transport.Routing;

namespace FenleVik.SignatureAgent.ExchangeAgent
{
    public class SignatureAgent : RoutingAgent
    {
        private const string VCalendarMimeRegex = "\r\n\r\n--.+?Content-Type: text/calendar;.+?\r\n\r\n(.+?)\r\n\r\n--";
        private const string VCalendarOrganizerRegex = "\r\nORGANIZER;.+?:MAILTO:(.+?)\r\n";

        public SignatureAgent()
        {
            Tracing.TraceInformation("Initializing Signature Transport Agent.");
            // Because the subscription is made here, every agent instance created by the factory
            // handles categorized messages.
            OnCategorizedMessage += SignatureAgent_OnCategorizedMessage;
            Tracing.TraceInformation("Signature Transport Agent subscribed to OnCategorizedMessage event.");
        }

        private void SignatureAgent_OnCategorizedMessage(CategorizedMessageEventSource source, QueuedMessageEventArgs e)
        {
            Tracing.TraceInformation("OnCategorizedMessage event fired.");
            var mailItem = e.MailItem;
            if (mailItem == null)
            {
                return;
            }
            var emailMessage = mailItem.Message;
            // System messages and mail items without a message are passed over unchanged.
            if (emailMessage == null || emailMessage.IsSystemMessage)
            {
                return;
            }
            // A null or empty class list means no filter; otherwise the MAPI message class must
            // match one entry, ignoring case.
            if (AgentConfiguration.Current.IncludeMessageClasses != null
                && AgentConfiguration.Current.IncludeMessageClasses.Count > 0
                && !AgentConfiguration.Current.IncludeMessageClasses.Contains(
                    emailMessage.MapiMessageClass, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // The user list works the same way, and when it is set, a message without a sender
            // address is skipped.
            if (AgentConfiguration.Current.IncludeUsers != null
                && AgentConfiguration.Current.IncludeUsers.Count > 0)
            {
                if (emailMessage.Sender == null || emailMessage.Sender.SmtpAddress == null
                    || !AgentConfiguration.Current.IncludeUsers.Contains(
                        emailMessage.Sender.SmtpAddress, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            Tracing.TraceInformation("Processing message with ID {0}.",  emailMessage.MessageId ?? "null");
            // Catching every exception keeps a failure in signature merging from escaping the
            // event handler; the finally trace runs on both paths.
            try
            {
                var messageWrapper = new MessageWrapper(emailMessage);
                messageWrapper.ProcessSignatures();
                Tracing.TraceInformation("Successfully processed message with ID {0}.", emailMessage.MessageId ?? "null");
            }
            catch (Exception ex)
            {
                Tracing.TraceError(ex.ToString());
            }
            finally
            {
                Tracing.TraceInformation("Finished processing message with ID {0}.", emailMessage.MessageId ?? "null");
            }
        }
    }
}
