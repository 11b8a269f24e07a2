// Stand-in for SharpRaven's RavenClient (SharpRaven is not served here): hands each event on to the
// served Sentry package's SentryClient for the DSN; without a DSN nothing is sent.
using System;
using Sentry;

namespace SharpRaven
{
    public class RavenClient
    {
        private readonly SentryClient client;

        public RavenClient(string dsn)
        {
            if (!string.IsNullOrEmpty(dsn))
            {
                client = new SentryClient(new SentryOptions { Dsn = dsn });
            }
        }

        public string Capture(Data.SentryEvent sentryEvent)
        {
            if (client == null)
            {
                return null;
            }

            var id = client.CaptureEvent(new Sentry.SentryEvent(sentryEvent.Exception)
            {
                Level = (SentryLevel)Enum.Parse(typeof(SentryLevel), sentryEvent.Level.ToString())
            });
            client.FlushAsync(TimeSpan.FromSeconds(10)).Wait();
            return id.ToString();
        }
    }
}
