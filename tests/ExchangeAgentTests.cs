/*
 * Runs the transport agent end to end on in-memory messages. The constructor writes signature
 * files for one sender and a generic one into a fresh folder, then resets the shared configuration
 * singleton. Deliver builds a message, raises the categorized event on a new agent and returns the
 * rewritten body. Each test then checks which signature file, if any, replaced the markers.
 */
using System.IO;
using System.Text;
using FenleVik.SignatureAgent.BusinessLogic;
using FenleVik.SignatureAgent.ExchangeAgent;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Email;
using Xunit;

public class ExchangeAgentTests
{
    /// <summary>
    /// Holds both markers, with the reply marker inside a blockquote. Tests that expect an
    /// untouched body compare against this exact value.
    /// </summary>
    private const string HtmlBody = "<p>Hi</p>/e/signature/<blockquote>/reply/e/signature/</blockquote>";
    private readonly string root = TestSupport.NewFolder();

    /// <summary>
    /// Runs before every test, so lists a test fills on AgentConfiguration.Current are cleared
    /// again. A sender's folder name is the address with @ written as -at-.
    /// </summary>
    public ExchangeAgentTests()
    {
        TestSupport.Write(root, "ann-at-example.com/signature.htm", "<html><body><b>Ann</b></body></html>");
        TestSupport.Write(root, "ann-at-example.com/reply-signature.htm", "<html><body><i>Ann replying</i></body></html>");
        TestSupport.Write(root, "ann-at-example.com/internal-signature.htm", "<html><body>Ann inside</body></html>");
        TestSupport.Write(root, "ann-at-example.com/signature.txt", "Ann");
        TestSupport.Write(root, "default.htm", "<p>Example Ltd</p>");
        var settings = AgentConfiguration.Current;
        settings.SignatureFilesFolder = root;
        settings.InternalDomains.Clear();
        settings.InternalDomains.Add("example.com");
        settings.IncludeMessageClasses.Clear();
        settings.IncludeUsers.Clear();
    }

    private static string Deliver(string sender, string to, BodyFormat format = BodyFormat.Html, string body = HtmlBody,
        string messageClass = "IPM.Note", bool isSystemMessage = false)
    {
        var message = new EmailMessage
        {
            Sender = new EmailRecipient(sender, sender),
            MapiMessageClass = messageClass,
            IsSystemMessage = isSystemMessage,
            Body = new Body(format, "utf-8", Encoding.UTF8.GetBytes(body))
        };
        message.To.Add(new EmailRecipient(to, to));
        // The Cc address is always in the internal domain, so only the To address decides whether
        // the message is internal.
        message.Cc.Add(new EmailRecipient("cc@example.com", "cc@example.com"));

        new SignatureAgentFactory().CreateAgent(new SmtpServer()).RaiseCategorizedMessage(new MailItem(message));

        using (var reader = new StreamReader(message.Body.GetContentReadStream(), Encoding.UTF8))
        {
            return reader.ReadToEnd();
        }
    }

    [Fact]
    public void ExternalMessageGetsTheSignatureAndTheReplySignature()
    {
        Assert.Equal("<p>Hi</p><b>Ann</b><blockquote><i>Ann replying</i></blockquote>", Deliver("ann@example.com", "x@other.org"));
        // With no reply text file present, the plain text signature fills both markers.
        Assert.Equal("Hi Ann > Ann", Deliver("ann@example.com", "x@other.org", BodyFormat.Text, "Hi /e/signature/ > /reply/e/signature/"));
    }

    [Fact]
    public void InternalOnlyMessageGetsTheInternalSignature()
    {
        // Example.com in mixed case still matches the internal domain, and the internal signature
        // fills both markers.
        Assert.Equal("<p>Hi</p>Ann inside<blockquote>Ann inside</blockquote>", Deliver("ann@example.com", "bob@Example.com"));
    }

    [Fact]
    public void SenderWithoutFolderGetsTheGenericSignatureOrNone()
    {
        Assert.Equal("<p>Hi</p><p>Example Ltd</p><blockquote><p>Example Ltd</p></blockquote>", Deliver("dora@example.com", "x@other.org"));
        // Only default.htm exists as a generic signature, so a text body keeps its marker.
        Assert.Equal("Hi /e/signature/", Deliver("dora@example.com", "x@other.org", BodyFormat.Text, "Hi /e/signature/"));
    }

    [Fact]
    public void SenderFolderWithoutTheNeededSignatureLeavesTheBodyAlone()
    {
        TestSupport.Write(root, "eve-at-example.com/signature.htm", "<b>Eve</b>");
        TestSupport.Write(root, "cid-at-example.com/reply-signature.htm", "<i>Cid replying</i>");
        // Eve writes internally but has no internal-signature.htm, and Cid writes externally with
        // no signature.htm. Neither falls back to default.htm.
        Assert.Equal(HtmlBody, Deliver("eve@example.com", "bob@example.com"));
        Assert.Equal(HtmlBody, Deliver("cid@example.com", "x@other.org"));
    }

    [Fact]
    public void FilteredMessagesAreLeftUntouched()
    {
        Assert.Equal(HtmlBody, Deliver("ann@example.com", "x@other.org", isSystemMessage: true));
        Assert.Equal(HtmlBody, Deliver("ann@other.org", "x@other.org"));
        // An IMCEAEX sender is judged by the address it encodes. The one outside the internal
        // domain is skipped, and the internal one gets the generic signature.
        Assert.Equal(HtmlBody, Deliver("IMCEAEX-x+40other+2Eorg", "x@other.org"));
        Assert.Contains("Example Ltd", Deliver("IMCEAEX-dora+40example+2Ecom", "x@other.org"));

        // Non-empty include lists act as filters. The message class must be listed, and once
        // IncludeUsers has entries the sender must be one of them.
        AgentConfiguration.Current.IncludeMessageClasses.Add("IPM.Note");
        Assert.Equal(HtmlBody, Deliver("ann@example.com", "x@other.org", messageClass: "IPM.Schedule.Meeting.Request"));
        AgentConfiguration.Current.IncludeUsers.Add("bob@example.com");
        Assert.Equal(HtmlBody, Deliver("ann@example.com", "x@other.org"));
        AgentConfiguration.Current.IncludeUsers.Add("ann@example.com");
        Assert.Contains("<b>Ann</b>", Deliver("ann@example.com", "x@other.org"));
    }
}
