/*
 * Base for format-specific parsers. It holds the message body's read stream, write stream and
 * encoding, exposes them to subclasses, and disposes both streams when the parser is disposed.
 */
using System;
using System.IO;
using System.Text;

namespace FenleVik.SignatureAgent.BusinessLogic
{
    /// <summary>
    /// The parser takes ownership of both streams passed to its constructor. Dispose closes them,
    /// so callers should not use them afterwards.
    /// </summary>
    public abstract class MessageParserBase : IDisposable
    {
        private readonly Stream bodyReadStream;
        private readonly Stream bodyWriteStream;
        private readonly Encoding bodyEncoding;

        public abstract string FileExtension { get; }

        public MessageParserBase(Stream bodyReadStream, Stream bodyWriteStream, Encoding bodyEncoding)
        {
            this.bodyReadStream = bodyReadStream;
            this.bodyWriteStream = bodyWriteStream;
            this.bodyEncoding = bodyEncoding;
        }

        protected Stream BodyReadStream => bodyReadStream;

        protected Stream BodyWriteStream => bodyWriteStream;

        protected Encoding BodyEncoding => bodyEncoding;

        public abstract string PrepareSignature(string signatureText);

        public abstract void MergeSignatures(Stream signatureStream, Stream replySignatureStream);

        /// <summary>
        /// Null streams are skipped, so either may be omitted.
        /// </summary>
        public void Dispose()
        {
            if (bodyReadStream != null)
            {
                bodyReadStream.Dispose();
            }
            if (bodyWriteStream != null)
            {
                bodyWriteStream.Dispose();
            }
        }
    }
}
