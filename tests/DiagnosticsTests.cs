/*
 * Two checks on the diagnostics helpers: one catches the HTTP error report sent for a handled
 * exception and inspects its path and compressed body, and the other captures trace output to show
 * which levels the configured switch lets through.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading.Tasks;
using FenleVik.SignatureAgent.BusinessLogic;
using Xunit;

public class DiagnosticsTests
{
    [Fact]
    public void HandledExceptionReachesTheRavenDsn()
    {
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:48391/");
        listener.Start();
        try
        {
            // The request is awaited before the report is raised. The report runs on a worker
            // thread, so the 30-second wait bounds the test even if sending blocks.
            var received = listener.GetContextAsync();
            Task.Run(() => SentryHelper.CaptureHandledException(new InvalidOperationException("reported-to-sentry")));
            Assert.True(received.Wait(TimeSpan.FromSeconds(30)));
            var context = received.Result;
            string body;
            // The request body is expected to be gzip-compressed, so a plain body fails to
            // decompress here.
            using (var reader = new StreamReader(new GZipStream(context.Request.InputStream, CompressionMode.Decompress)))
            {
                body = reader.ReadToEnd();
            }
            context.Response.StatusCode = 200;
            context.Response.Close();

            Assert.Contains("/api/7/", context.Request.Url.AbsolutePath);
            Assert.Contains("reported-to-sentry", body);
            Assert.Contains("\"level\":\"warning\"", body);
        }
        finally
        {
            listener.Stop();
        }
    }

    [Fact]
    public void TracingFollowsTheSwitchInTheConfigFile()
    {
        var writer = new StringWriter();
        var traceListener = new TextWriterTraceListener(writer);
        // Trace.Listeners is process-wide, so the finally block removes this listener again. The
        // Flush below is needed before the writer's text is complete.
        Trace.Listeners.Add(traceListener);
        try
        {
            Tracing.TraceWarning("warning-is-traced");
            Tracing.TraceInformation("information-is-not");
            traceListener.Flush();
            Assert.Contains("warning-is-traced", writer.ToString());
            Assert.DoesNotContain("information-is-not", writer.ToString());
        }
        finally
        {
            Trace.Listeners.Remove(traceListener);
        }
    }
}
