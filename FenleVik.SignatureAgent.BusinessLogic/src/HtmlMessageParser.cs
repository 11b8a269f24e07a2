/*
 * Inserts HTML signatures into an HTML message body by replacing marker paths in the body text.
 * MergeSignatures reads the whole body with the parser's encoding and reads both signature
 * streams. It then reduces each signature to its inner body or html content through
 * PrepareSignature, replaces reply markers before plain markers, and writes the result to the body
 * write stream.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

using HtmlAgilityPack;

namespace FenleVik.SignatureAgent.BusinessLogic
{
    public class HtmlMessageParser : MessageParserBase
    {
        /// <summary>
        /// Matches "/e/signature/", where any slash may also appear as the entity "&amp;#47;", as
        /// in "&amp;#47;e/signature&amp;#47;".
        /// </summary>
        private const string ESigRegex = @"(?:/|&#47;)e(?:/|&#47;)signature(?:/|&#47;)";
        /// <summary>
        /// A reply marker ends with the plain marker, so it must be replaced first. Otherwise
        /// ESigRegex would consume its tail and leave "/reply" followed by the normal signature.
        /// </summary>
        private const string ReplyESigRegex = @"(?:/|&#47;)reply(?:/|&#47;)e(?:/|&#47;)signature(?:/|&#47;)";

        public HtmlMessageParser(Stream bodyReadStream, Stream bodyWriteStream, Encoding bodyEncoding)
            : base(bodyReadStream, bodyWriteStream, bodyEncoding)
        {
        }

        public override string FileExtension => "htm";

        /// <summary>
        /// Returns the inner HTML of html/body when present, otherwise that of the html element,
        /// otherwise the input unchanged. This keeps a full signature document from nesting a
        /// second html or body element inside the message.
        /// </summary>
        public override string PrepareSignature(string signatureText)
        {
            var parser = new HtmlDocument();
            parser.LoadHtml(signatureText);
            if (parser.DocumentNode != null)
            {
                var body = parser.DocumentNode.SelectSingleNode("html/body");
                if (body != null)
                {
                    Tracing.TraceInformation("Processing HTML signature with BODY element.");
                    return body.InnerHtml;
                }

                var html = parser.DocumentNode.SelectSingleNode("html");
                if (html != null)
                {
                    Tracing.TraceInformation("Processing HTML signature with HTML element but no BODY element.");
                    return html.InnerHtml;
                }

                Tracing.TraceInformation("Processing HTML signature with no HTML element and no BODY element.");
                return signatureText;
            }
            else
            {
                Tracing.TraceInformation("Processing HTML signature with null DocumentElement.");
                return signatureText;
            }
        }

        public override void MergeSignatures(Stream signatureStream, Stream replySignatureStream)
        {
            Tracing.TraceInformation("Beginning HTML MergeSignatures.");

            string bodyHtml;
            // Disposing this reader also closes BodyReadStream.
            using (var reader = new StreamReader(this.BodyReadStream, this.BodyEncoding))
            {
                bodyHtml = reader.ReadToEnd();
            }

            Tracing.TraceInformation("Successfully read all message body content.");

            string signatureHtml;
            // No encoding is given, so StreamReader's default applies (UTF-8 unless a byte order
            // mark says otherwise), unlike the body, which uses BodyEncoding.
            using (var reader = new StreamReader(signatureStream))
            {
                signatureHtml = reader.ReadToEnd();
            }

            Tracing.TraceInformation("Successfully read normal/internal signature content.");

            string replySignatureHtml;
            // When one stream serves both signatures, it has already been read to the end and
            // closed by the reader above, so the text is reused instead.
            if (signatureStream == replySignatureStream)
            {
                replySignatureHtml = signatureHtml;
            }
            else
            {
                using (var reader = new StreamReader(replySignatureStream))
                {
                    replySignatureHtml = reader.ReadToEnd();
                }
            }

            Tracing.TraceInformation("Successfully read reply signature content.");

            // Strip out HTML and body elements
            signatureHtml = this.PrepareSignature(signatureHtml);
            replySignatureHtml = this.PrepareSignature(replySignatureHtml);

            // Replace e-signature markers with the contents of their appropriate files
            var finalBodyHtml = Regex.Replace(bodyHtml, ReplyESigRegex, replySignatureHtml.Replace("$", "$$"), RegexOptions.Compiled);
            finalBodyHtml = Regex.Replace(finalBodyHtml, ESigRegex, signatureHtml.Replace("$", "$$"), RegexOptions.Compiled);

            Tracing.TraceInformation("Body substitution performed, writing back to message.");

            // Disposing the writer flushes the text and closes BodyWriteStream.
            using (var writer = new StreamWriter(this.BodyWriteStream, this.BodyEncoding))
            {
                writer.Write(finalBodyHtml);
            }

            Tracing.TraceInformation("Completed HTML MergeSignatures.");
        }
    }
}
