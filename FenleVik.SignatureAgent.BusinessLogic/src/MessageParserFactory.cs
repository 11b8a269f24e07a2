/*
 * A single shared factory that picks the message parser for a body format.
 */
using System.IO;
using System.Text;

namespace FenleVik.SignatureAgent.BusinessLogic
{
    public class MessageParserFactory
    {
        private static readonly MessageParserFactory messageParserFactory = new MessageParserFactory();

        private MessageParserFactory()
        {
        }

        public static MessageParserFactory Current => messageParserFactory;

        /// <summary>
        /// Html, Rtf and Text each map to their parser, which takes ownership of both streams. Any
        /// other format returns null, so callers must check the result before use.
        /// </summary>
        public MessageParserBase GetMessageParser(MessageBodyFormat bodyFormat, Stream bodyReadStream, Stream bodyWriteStream, Encoding bodyEncoding)
        {
            if (bodyFormat == MessageBodyFormat.Html)
            {
                return new HtmlMessageParser(bodyReadStream, bodyWriteStream, bodyEncoding);
            }
            else if (bodyFormat == MessageBodyFormat.Rtf)
            {
                return new RichTextMessageParser(bodyReadStream, bodyWriteStream, bodyEncoding);
            }
            else if (bodyFormat == MessageBodyFormat.Text)
            {
                return new TextMessageParser(bodyReadStream, bodyWriteStream, bodyEncoding);
            }

            return null;
        }
    }
}
