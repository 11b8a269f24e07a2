// Plays Exchange's part for the signature agent: creates the agent through its factory, delivers
// one message built from the arguments and prints the body as the agent left it.
// Usage: ExchangeTransportHost <sender> <to> <cc> <bcc> <html|rtf|text> <charset> <body file> [<message class>] [system]
// Recipients are comma-separated; "-" stands for none.
using System;
using System.IO;
using System.Text;
using FenleVik.SignatureAgent.ExchangeAgent;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Email;

internal static class Program
{
    private static void AddRecipients(EmailRecipientCollection recipients, string addresses)
    {
        foreach (var address in addresses.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (address != "-")
            {
                recipients.Add(new EmailRecipient(address, address));
            }
        }
    }

    private static int Main(string[] args)
    {
        if (args.Length < 7)
        {
            Console.Error.WriteLine("Usage: ExchangeTransportHost <sender> <to> <cc> <bcc> <html|rtf|text> <charset> <body file> [<message class>] [system]");
            return 2;
        }

        var format = (BodyFormat)Enum.Parse(typeof(BodyFormat), args[4], true);
        var message = new EmailMessage
        {
            Sender = new EmailRecipient(args[0], args[0]),
            MessageId = "<" + Guid.NewGuid() + "@transport-host>",
            Body = new Body(format, args[5], File.ReadAllBytes(args[6])),
            IsSystemMessage = args.Length > 8 && args[8] == "system"
        };
        if (args.Length > 7)
        {
            message.MapiMessageClass = args[7];
        }
        AddRecipients(message.To, args[1]);
        AddRecipients(message.Cc, args[2]);
        AddRecipients(message.Bcc, args[3]);

        var agent = new SignatureAgentFactory().CreateAgent(new SmtpServer());
        agent.RaiseCategorizedMessage(new MailItem(message));

        using (var reader = new StreamReader(message.Body.GetContentReadStream(), Encoding.GetEncoding(args[5])))
        {
            Console.Write(reader.ReadToEnd());
        }
        return 0;
    }
}
