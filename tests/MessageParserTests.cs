/*
 * Feeds a body and signatures, held in UTF-8 memory streams, through the parser the factory picks
 * for each format, then checks the merged output.
 */
using System.IO;
using System.Text;
using FenleVik.SignatureAgent.BusinessLogic;
using Xunit;

public class MessageParserTests
{
    private static string Merge(MessageBodyFormat format, string body, string signature, string replySignature = null)
    {
        var written = new MemoryStream();
        using (var parser = MessageParserFactory.Current.GetMessageParser(format, new MemoryStream(Encoding.UTF8.GetBytes(body)), written, Encoding.UTF8))
        {
            var signatureStream = new MemoryStream(Encoding.UTF8.GetBytes(signature));
            // Without a reply signature, the same stream serves both markers.
            var replyStream = replySignature == null ? signatureStream : new MemoryStream(Encoding.UTF8.GetBytes(replySignature));
            parser.MergeSignatures(signatureStream, replyStream);
        }
        // Strips a leading byte-order mark, which writing with Encoding.UTF8 may add.
        return Encoding.UTF8.GetString(written.ToArray()).TrimStart('\uFEFF');
    }

    [Fact]
    public void HtmlMarkersTakeTheSignatureBodies()
    {
        // The reply marker is spelled with &#47; entities yet is still replaced. Only the inner
        // content of each signature's body element is inserted.
        var merged = Merge(MessageBodyFormat.Html,
            "<p>Hi</p>/e/signature/<div>&#47;reply&#47;e&#47;signature&#47;</div>",
            "<html><body><b>Ann</b></body></html>",
            "<html><body><i>Ann replying</i></body></html>");
        Assert.Equal("<p>Hi</p><b>Ann</b><div><i>Ann replying</i></div>", merged);
    }

    [Fact]
    public void TextMarkersTakeTheTrimmedSignature()
    {
        // Surrounding spaces and the CRLF are trimmed from the signature before it fills both
        // markers.
        Assert.Equal("Hi\nAnn\n> Ann\n", Merge(MessageBodyFormat.Text, "Hi\n/e/signature/\n> /reply/e/signature/\n", "  Ann \r\n"));
    }

    [Fact]
    public void RtfMarkersTakeTheSignatureAndFontTablesAreMerged()
    {
        var merged = Merge(MessageBodyFormat.Rtf,
            @"{\rtf1{\fonttbl{\f0 Arial;}}Hi /e/signature/ /reply/e/signature/}",
            @"{\rtf1{\fonttbl{\f1 Times;}}\f1 Ann}",
            @"{\rtf1{\fonttbl{\f2 Courier;}}\f2 Reply}");
        // The signatures' font entries are appended to the body's font table in order, so \f1 and
        // \f2 keep their meaning in the inserted text.
        Assert.StartsWith(@"{\rtf1{\fonttbl{\f0 Arial;}{\f1 Times;}{\f2 Courier;}}Hi ", merged);
        Assert.Contains(@"\f1 Ann", merged);
        Assert.Contains(@"\f2 Reply", merged);
        Assert.DoesNotContain("/e/signature/", merged);
    }

    [Fact]
    public void UnknownFormatHasNoParser()
    {
        Assert.Null(MessageParserFactory.Current.GetMessageParser(MessageBodyFormat.None, Stream.Null, Stream.Null, Encoding.UTF8));
    }
}
