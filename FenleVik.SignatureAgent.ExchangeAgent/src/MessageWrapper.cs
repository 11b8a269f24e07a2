/*
 * Inserts per-sender signature files into a message body, taking them from a folder tree under the
 * configured signatures root. ProcessSignatures decodes the sender address, checks that the sender
 * is internal and maps the address to a subfolder. IsInsideFolder keeps that subfolder under the
 * root, and IsInternalMessage chooses between the internal and the external signature files. The
 * body is read through one stream and rewritten through another, and a parser chosen by the body
 * format merges the signature in. When no suitable file exists, the read stream is copied straight
 * into the write stream so the original text is kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using FenleVik.SignatureAgent.BusinessLogic;
using Microsoft.Exchange.Data.Transport.Email;

namespace FenleVik.SignatureAgent.ExchangeAgent
{
    public class MessageWrapper
    {
        private readonly EmailMessage emailMessage;

        public MessageWrapper(EmailMessage emailMessage)
        {
            this.emailMessage = emailMessage;
        }

        /// <summary>
        /// True only when every To, Cc and Bcc recipient is internal as judged by
        /// EmailRecipientWrapper; the first external address ends the scan with false, and a
        /// message with no recipients counts as internal.
        /// </summary>
        public bool IsInternalMessage
        {
            get
            {
                foreach (var emailRecipient in emailMessage.To)
                {
                    var emailRecipientWrapper = new EmailRecipientWrapper(emailRecipient.SmtpAddress);
                    if (!emailRecipientWrapper.IsInternal)
                    {
                        return false;
                    }
                }
                foreach (var emailRecipient in emailMessage.Cc)
                {
                    var emailRecipientWrapper = new EmailRecipientWrapper(emailRecipient.SmtpAddress);
                    if (!emailRecipientWrapper.IsInternal)
                    {
                        return false;
                    }
                }
                foreach (var emailRecipient in emailMessage.Bcc)
                {
                    var emailRecipientWrapper = new EmailRecipientWrapper(emailRecipient.SmtpAddress);
                    if (!emailRecipientWrapper.IsInternal)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Checks that path resolves inside baseFolder, so a folder name built from the sender
        /// address cannot point outside the signatures root even if it contains relative segments;
        /// a null or empty base means the current directory.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            // Trimming and then re-adding one separator makes the prefix end in exactly one
            // separator, so with base C:\sig the path C:\sig2\x fails the check while C:\sig\x
            // passes; the comparison ignores case.
            var fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        public void ProcessSignatures()
        {
            // Without a sender there is no folder to look up, so the body is left untouched.
            if (emailMessage.Sender == null)
            {
                return;
            }
            var senderSmtpAddress = emailMessage.Sender.SmtpAddress;
            Tracing.TraceInformation(
                "Processing message with ID {0} from sender {1}.", emailMessage.MessageId ?? "null", senderSmtpAddress);

            // Addresses with the IMCEAEX- prefix carry escaped characters. Underscore becomes
            // slash first and +5F becomes underscore last, so underscores produced by the decoding
            // are not turned into slashes.
            if (senderSmtpAddress.StartsWith("IMCEAEX-", StringComparison.InvariantCultureIgnoreCase))
            {
                senderSmtpAddress = senderSmtpAddress.Replace("_", "/")
                                                   .Replace("+28", "(")
                                                   .Replace("+29", ")")
                                                   .Replace("+2E", ".")
                                                   .Replace("+20", " ")
                                                   .Replace("+40", "@")
                                                   .Replace("+2C", ",")
                                                   .Replace("+5F", "_");
            }

            var senderWrapper = new EmailRecipientWrapper(senderSmtpAddress);
            // Only senders judged internal get signatures; for any other sender no stream is
            // opened and the body stays as it is.
            if (!senderWrapper.IsInternal)
            {
                return;
            }

            var smtpAddressFolder = senderSmtpAddress.Replace("@", "-at-");
            var userSignatureFilesFolder = Path.Combine(AgentConfiguration.Current.SignatureFilesFolder, smtpAddressFolder);
            // A subfolder that resolves outside the root is handled the same way as a missing one,
            // falling back to the generic signature.
            if (!IsInsideFolder(AgentConfiguration.Current.SignatureFilesFolder, userSignatureFilesFolder)
                || !Directory.Exists(userSignatureFilesFolder))
            {
                Tracing.TraceInformation("No signature files found for sender {0}.", senderSmtpAddress);
                // The generic default.<ext> file lives directly in the root, so the fallback needs
                // the root to exist; otherwise only an error is traced.
                if (Directory.Exists(AgentConfiguration.Current.SignatureFilesFolder))
                {
                    var body = emailMessage.Body;
                    // The charset and format of the existing body choose the encoding and the
                    // parser; the format value is cast by its underlying number to the
                    // business-logic enum.
                    var encoding = Encoding.GetEncoding(body.CharsetName);
                    var bodyFormat = (MessageBodyFormat)body.BodyFormat;
                    using (var rawStream = body.GetContentReadStream())
                    using (var mergedStream = body.GetContentWriteStream())
                    using (var messageParser = MessageParserFactory.Current.GetMessageParser(bodyFormat, rawStream, mergedStream, encoding))
                    {
                        // The parser's FileExtension picks the file variant that matches the body
                        // format, so each format has its own default file.
                        var defaultSignaturePath = Path.Combine(
                            AgentConfiguration.Current.SignatureFilesFolder,
                            "default." + messageParser.FileExtension);
                        if (File.Exists(defaultSignaturePath))
                        {
                            Tracing.TraceInformation("Message with ID {0}: generic signature exists.", emailMessage.MessageId ?? "null");
                            using (var signatureStream = new FileStream(
                                defaultSignaturePath,
                                FileMode.Open,
                                FileAccess.Read))
                            {
                                // The generic file serves as both signature arguments; in the
                                // external branch the second argument is the reply signature.
                                messageParser.MergeSignatures(signatureStream, signatureStream);
                                return;
                            }
                        }

                        // The write stream is open but nothing has been merged, so copying the
                        // unread body across keeps the original content in the rewritten body.
                        rawStream.CopyTo(mergedStream);
                        Tracing.TraceError(
                            "Generic signature in {0} format does not exist. Could not even append a generic signature for message from {1}.",
                            messageParser.FileExtension,
                            senderSmtpAddress);
                        return;
                    }
                }

                Tracing.TraceError(
                    "Signatures root folder does not exist. Could not even append a generic signature for message from {0}.", senderSmtpAddress);
                return;
            }

            var messageBody = emailMessage.Body;
            var bodyEncoding = Encoding.GetEncoding(messageBody.CharsetName);
            var messageBodyFormat = (MessageBodyFormat)messageBody.BodyFormat;

            using (var bodyReadStream = messageBody.GetContentReadStream())
            using (var bodyWriteStream = messageBody.GetContentWriteStream())
            using (
                var messageParser = MessageParserFactory
                    .Current
                    .GetMessageParser(
                        messageBodyFormat,
                        bodyReadStream,
                        bodyWriteStream,
                        bodyEncoding))
            {
                // Messages whose recipients are all internal take internal-signature.<ext>. Any
                // external recipient switches to signature.<ext>, with an optional
                // reply-signature.<ext>.
                if (IsInternalMessage)
                {
                    Tracing.TraceInformation(
                        "Message with ID {0} determined to be an internal message.", emailMessage.MessageId ?? "null");
                    var signaturePath = Path.Combine(
                        userSignatureFilesFolder,
                        "internal-signature." + messageParser.FileExtension);
                    // If there is no file for this format, the body is copied through unchanged
                    // and the error is traced.
                    if (!File.Exists(signaturePath))
                    {
                        bodyReadStream.CopyTo(bodyWriteStream);
                        Tracing.TraceError("Internal signature in {0} format does not exist for sender {1}.", messageParser.FileExtension, senderSmtpAddress);
                        return;
                    }
                    using (var signatureStream = new FileStream(signaturePath, FileMode.Open, FileAccess.Read))
                    {
                        messageParser.MergeSignatures(signatureStream, signatureStream);
                    }
                }
                else
                {
                    Tracing.TraceInformation(
                        "Message with ID {0} determined to be an external message.", emailMessage.MessageId ?? "null");
                    var defaultSignaturePath = Path.Combine(
                        userSignatureFilesFolder, "signature." + messageParser.FileExtension);
                    var replyingSignaturePath = Path.Combine(
                        userSignatureFilesFolder, "reply-signature." + messageParser.FileExtension);
                    // signature.<ext> is required; without it the body is copied through
                    // unchanged, even if a reply signature exists.
                    if (!File.Exists(defaultSignaturePath))
                    {
                        bodyReadStream.CopyTo(bodyWriteStream);
                        Tracing.TraceError("Signature in {0} format does not exist for sender {1}.", messageParser.FileExtension, senderSmtpAddress);
                        return;
                    }
                    // When the reply file is present it goes in as the second argument; otherwise
                    // the plain signature fills both.
                    if (File.Exists(replyingSignaturePath))
                    {
                        Tracing.TraceInformation(
                            "Message with ID {0}: reply signature exists.", emailMessage.MessageId ?? "null");
                        using (
                            var signatureStream = new FileStream(
                                defaultSignaturePath, FileMode.Open, FileAccess.Read))
                        using (
                            var replyingSignatureStream = new FileStream(
                                replyingSignaturePath, FileMode.Open, FileAccess.Read))
                        {
                            messageParser.MergeSignatures(signatureStream, replyingSignatureStream);
                        }
                    }
                    else
                    {
                        Tracing.TraceInformation(
                            "Message with ID {0}: reply signature does not exist.", emailMessage.MessageId ?? "null");
                        using (
                            var signatureStream = new FileStream(
                                defaultSignaturePath, FileMode.Open, FileAccess.Read))
                        {
                            messageParser.MergeSignatures(signatureStream, signatureStream);
                        }
                    }
                }
                Tracing.TraceInformation(
                    "Completed merging of message with ID {0}.", emailMessage.MessageId ?? "null");
            }
        }
    }
}
