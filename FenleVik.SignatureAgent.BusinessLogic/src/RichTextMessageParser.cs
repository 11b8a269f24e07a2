/*
 * Merges signature text into an RTF message body by replacing two placeholder markers, after
 * combining the font tables of the body and both signatures into one. MergeSignatures reads the
 * body and the two signature streams, rebuilds the body's fonttbl group from the fonts of all
 * three, strips each signature's outer rtf1 group through PrepareSignature, substitutes the
 * placeholders and writes the result to BodyWriteStream. GetRTFBlock and ExtractRtfFonts count
 * braces to find a group and split it into its child groups.
 */
namespace FenleVik.SignatureAgent.BusinessLogic
{
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.IO;
	using System.Linq;
	using System.Text;
	using System.Text.RegularExpressions;

	public class RichTextMessageParser : MessageParserBase
	{
		/// <summary>
		/// The match is greedy and runs under Singleline, so the capture spans from just after the
		/// first "{\rtf1" to the last "}", across line breaks: "{\rtf1\ansi Hi}" gives "\ansi Hi".
		/// </summary>
		private const string RtfBodyRegex = @"\{\\rtf1(.+)\}";

		public RichTextMessageParser(Stream bodyReadStream, Stream bodyWriteStream, Encoding bodyEncoding)
			: base(bodyReadStream, bodyWriteStream, bodyEncoding)
		{
		}

		public override string FileExtension
		{
			get
			{
				return "rtf";
			}
		}

		public override string PrepareSignature(string signatureText)
		{
			Tracing.TraceInformation("Preparing RTF signature for substitution.");

			if (!StringExtensions.IsNullOrWhiteSpace(signatureText))
			{
				// Dropping the outer rtf1 group lets the signature sit inside the message's own
				// document group. Text with no such group, and null or whitespace input, comes
				// back unchanged.
				var match = Regex.Match(signatureText, RtfBodyRegex, RegexOptions.Singleline);

				if (match.Success && match.Groups[1].Success)
				{
					Tracing.TraceInformation("RTF leading elements detected and cleaned.");
					return match.Groups[1].Value;
				}

				Tracing.TraceInformation("RTF leading elements not detected, substituting signature as-is.");

				return signatureText;
			}

			Tracing.TraceInformation("Empty RTF signature detected.");

			return signatureText;
		}

		public override void MergeSignatures(Stream signatureStream, Stream replySignatureStream)
		{
			Tracing.TraceInformation("Beginning RTF MergeSignatures.");

			string readMessageContent;
			// Disposing the reader also closes BodyReadStream. The signature readers below use
			// StreamReader's default encoding, not BodyEncoding.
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
			// The shared stream was already read to its end and closed by the reader above, so its
			// text is reused.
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

			// Each call yields the whole balanced "{\fonttbl...}" group, or null if there is none
			// or its braces never close.
			string readMessageContentFontTable = GetRTFBlock("fonttbl", readMessageContent);
			string signatureTextFontTable = GetRTFBlock("fonttbl", readSignatureContent);
			string replySignatureContentFontTable = GetRTFBlock("fonttbl", readReplySignatureContent);

			Collection<string> readMessageContentExtractedFonts = ExtractRtfFonts(readMessageContentFontTable);
			Collection<string> signatureTextExtractedFonts = ExtractRtfFonts(signatureTextFontTable);
			Collection<string> replySignatureContentExtractedFonts = ExtractRtfFonts(replySignatureContentFontTable);

			// Form one distinct list of fonts
			var fontsList = new List<string>(readMessageContentExtractedFonts.Union(signatureTextExtractedFonts).Union(replySignatureContentExtractedFonts));

            // Form RTF fonttbl block out of extracted fonts
            StringBuilder reconstructedRtfFontTableBuilder = new StringBuilder(@"{\fonttbl");

            // Union keeps the first copy of each exact entry, so the body's fonts come first, then
            // any signature fonts not already present.
            foreach (var rtFont in fontsList)
            {
                reconstructedRtfFontTableBuilder.Append(rtFont);
            }

			// Close RTF font block
			reconstructedRtfFontTableBuilder.Append("}");

			// Strip old font table blocks from content
			int startOfFontTableBlockInMessage = readMessageContent.IndexOf(@"{\fonttbl");

			string contentWithoutOldFontBlock;
			// The start index and the removed length both come from the first "{\fonttbl" in the
			// body, so the old group is cut out exactly and the merged one is put in its place. A
			// body without a font table is left unchanged.
			if (startOfFontTableBlockInMessage > -1 && readMessageContentFontTable != null)
			{
				int blockLengthToRemove = readMessageContentFontTable.Length;
				string replacementFontTableBlock = reconstructedRtfFontTableBuilder.ToString();

				contentWithoutOldFontBlock = readMessageContent.Remove(startOfFontTableBlockInMessage, blockLengthToRemove).Insert(startOfFontTableBlockInMessage, replacementFontTableBlock);
			}
			else
			{
				contentWithoutOldFontBlock = readMessageContent;
			}

			string replaceText = this.PrepareSignature(readSignatureContent);
			string replyReplaceText = this.PrepareSignature(readReplySignatureContent);

			// The reply placeholder goes first because it contains "/e/signature/". Otherwise it
			// would become "/reply" followed by the normal signature.
			contentWithoutOldFontBlock = contentWithoutOldFontBlock.Replace(ReplyESigPlaceholder, replyReplaceText);
			contentWithoutOldFontBlock = contentWithoutOldFontBlock.Replace(ESigPlaceholder, replaceText);

			Tracing.TraceInformation("Body substitution performed, writing back to message.");

			using (var sw = new StreamWriter(this.BodyWriteStream, this.BodyEncoding))
			{
				sw.Write(contentWithoutOldFontBlock);
			}

			Tracing.TraceInformation("Completed RTF MergeSignatures.");
		}

		private static string GetRTFBlock(string blockName, string rtf)
		{
			// Starting from the opening brace, each '{' pushes and each '}' pops. The loop stops
			// on the closing brace: for "{\fonttbl{\f0 A;}}" the depth goes 1, 2, 1, 0, and all 18
			// characters are returned.
			int pos = rtf.IndexOf(@"{\" + blockName);

			if (pos < 0)
			{
				return null;
			}

			int origPos = pos;

			var stack = new Stack<char>();

			stack.Push('{');

			while (stack.Count != 0 && pos + 1 < rtf.Length)
			{
				pos++;
				if (rtf[pos] == '{')
				{
					stack.Push('{');
				}
				else if (rtf[pos] == '}')
				{
					stack.Pop();
				}
			}

			if (stack.Count == 0)
			{
				return rtf.Substring(origPos, (pos - origPos) + 1);
			}

			return null;
		}

		/// <summary>
		/// Returns the direct child groups of a font table. "{\fonttbl{\f0 A;}{\f1 B;}}" gives
		/// "{\f0 A;}" and "{\f1 B;}". An entry starts when depth reaches 2 and ends on return to 1,
		/// so deeper groups stay inside their entry. A null block gives an empty collection.
		/// </summary>
		private static Collection<string> ExtractRtfFonts(string fontTableBlock)
		{
			var fonts = new Collection<string>();

			// Don't bother if this is null..i.e., no fonts were referenced
			if (fontTableBlock != null)
			{
				int blockStartPosition = 0;

				// Walk through the numbered fonts and add them to our fonts collection...
				var stack = new Stack<char>();

				stack.Push('{');

				// Index 0 is the table's own brace, already pushed, so the loop increments first
				// and reads from index 1.
				int i = 0;

				while (stack.Count > 0 && i < fontTableBlock.Length)
				{
					i++;
					if (fontTableBlock[i] == '{')
					{
						stack.Push('{');
						if (stack.Count == 2)
						{
							// Save start position of block
							blockStartPosition = i;
						}
					}
					else if (fontTableBlock[i] == '}')
					{
						// Skip ending {\fonttbl} => }
						stack.Pop();
						if (stack.Count == 1)
						{
							// Block Length
							int fontLength = (i - blockStartPosition) + 1;

							// Exxtract the entire {\f# font description}
							fonts.Add(fontTableBlock.Substring(blockStartPosition, fontLength));
						}
					}
				}
			}

			return fonts;
		}
	}
}
