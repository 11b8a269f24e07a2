/*
 * Replaces the two signature placeholders in a plain-text message body with trimmed signature
 * text. MergeSignatures reads the body and both signature streams and runs each signature through
 * PrepareSignature. It then substitutes the reply placeholder before the normal one and writes the
 * result to BodyWriteStream in BodyEncoding.
 */
namespace FenleVik.SignatureAgent.BusinessLogic
{
	using System;
	using System.IO;
	using System.Text;

	public class TextMessageParser : MessageParserBase
	{
		public TextMessageParser(Stream bodyReadStream, Stream bodyWriteStream, Encoding bodyEncoding)
			: base(bodyReadStream, bodyWriteStream, bodyEncoding)
		{
		}

		public override string FileExtension
		{
			get
			{
				return "txt";
			}
		}

		public override string PrepareSignature(string signatureText)
		{
			// A null or whitespace-only signature becomes an empty string, so its placeholder is
			// simply removed. Any other signature loses its outer whitespace: "  Bob\r\n" becomes
			// "Bob".
			if (!StringExtensions.IsNullOrWhiteSpace(signatureText))
			{
				return signatureText.Trim();
			}

			return string.Empty;
		}

		public override void MergeSignatures(Stream signatureStream, Stream replySignatureStream)
		{
			Tracing.TraceInformation("Beginning TEXT MergeSignatures.");

			string readMessageContent;
			using (var sr = new StreamReader(this.BodyReadStream, this.BodyEncoding))
			{
				readMessageContent = sr.ReadToEnd();
			}

			Tracing.TraceInformation("Successfully read all message body content.");

			string readSignatureContent;
			using (var sr = new StreamReader(signatureStream))
			{
				readSignatureContent = sr.ReadToEnd();
			}

			Tracing.TraceInformation("Successfully read normal/internal signature content.");

			string readReplySignatureContent;
			// The first reader has already consumed and closed the shared stream, so its text is
			// reused.
			if (signatureStream == replySignatureStream)
			{
				readReplySignatureContent = readSignatureContent;
			}
			else
			{
				using (var sr = new StreamReader(replySignatureStream))
				{
					readReplySignatureContent = sr.ReadToEnd();
				}
			}

			Tracing.TraceInformation("Successfully read reply signature content.");

			const string ESigPlaceholder = "/e/signature/";
			const string ReplyESigPlaceholder = "/reply/e/signature/";

			string replaceText = this.PrepareSignature(readSignatureContent);
			string replyReplaceText = this.PrepareSignature(readReplySignatureContent);

			// Reply goes first because "/reply/e/signature/" contains "/e/signature/" and would
			// otherwise become "/reply" plus the normal signature.
			string contentWithReplacements = readMessageContent.Replace(ReplyESigPlaceholder, replyReplaceText);
			contentWithReplacements = contentWithReplacements.Replace(ESigPlaceholder, replaceText);

			using (var sw = new StreamWriter(this.BodyWriteStream, this.BodyEncoding))
			{
				sw.Write(contentWithReplacements);
			}

			Tracing.TraceInformation("Completed TEXT MergeSignatures.");
		}
	}
}
