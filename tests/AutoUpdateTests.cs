using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using FenleVik.SignatureAgent.AutoUpdate;
using Xunit;

public class AutoUpdateTests
{
    private readonly string installer;

    public AutoUpdateTests()
    {
        // The version assertions below expect the installed version the client sees to lie between
        // 0.9.0 and 2.0.0: 2.0.0 must be newer, 0.9.0 must be older.
        AppInformation.EntryAssembly = typeof(AutoUpdateTests).Assembly;
        installer = Path.Combine(TestSupport.NewFolder(), "SignatureAgent.msi");
        File.WriteAllBytes(installer, new byte[200000]);
    }

    private Process StartUpdateService(string version, string forceDowngrade = "")
    {
        var port = TestSupport.FreePort();
        AutoUpdateConfiguration.Current.Url = $"http://127.0.0.1:{port}/update";
        return TestSupport.StartStandIn("UpdateServer.exe", $"\"{installer}\" {port} {version} {forceDowngrade}", port);
    }

    [Fact]
    public void NewerVersionRaisesUpdateAvailableAndOlderForcedOneRequiresDowngrade()
    {
        using (var service = StartUpdateService("2.0.0"))
        {
            // A plain SynchronizationContext posts callbacks to the thread pool, so
            // UpdateAvailable can fire after the awaited task has finished; hence the wait with a
            // timeout below.
            var client = new AutoUpdateClient { SynchronizationContext = new SynchronizationContext() };
            AutoUpdateResponse offered = null;
            var raised = new ManualResetEventSlim();
            client.UpdateAvailable += (sender, e) => { offered = e.AutoUpdateResponse; raised.Set(); };
            client.CheckForUpdateBackground().Wait();
            service.Kill();

            Assert.True(raised.Wait(5000));
            Assert.Equal(new Version(2, 0, 0), offered.LatestVersion);
            Assert.False(offered.IsDowngradeRequired);
        }

        using (var service = StartUpdateService("0.9.0", "forceDowngrade"))
        {
            var response = new AutoUpdateClient().GetUpdateInfo().Result;
            service.Kill();

            Assert.False(response.IsUpdateAvailable);
            Assert.True(response.IsDowngradeRequired);
        }

        var refused = Assert.Throws<AggregateException>(() => new AutoUpdateClient().GetUpdateInfo().Result);
        Assert.Equal("Unable to connect to the AutoUpdate service.", refused.InnerException.Message);

        // An empty body and a truncated JSON body must both surface as AutoUpdateException rather
        // than a raw parser error.
        foreach (var body in new[] { "", "{" })
        {
            var port = TestSupport.FreePort();
            AutoUpdateConfiguration.Current.Url = $"http://127.0.0.1:{port}/update";
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // Answers only the first request, sending the body and closing the response; that is
            // all one GetUpdateInfo call needs.
            listener.GetContextAsync().ContinueWith(context => context.Result.Response.Close(Encoding.UTF8.GetBytes(body), false));
            var unreadable = Assert.Throws<AggregateException>(() => new AutoUpdateClient().GetUpdateInfo().Result);
            // Stopped once the call has failed, so each body gets its own listener and port.
            listener.Stop();
            Assert.IsType<AutoUpdateException>(unreadable.InnerException);
        }
    }

    [Fact]
    public void DownloadFailsAndLeavesNoFileWhenTheHashDoesNotMatch()
    {
        using (var service = StartUpdateService("2.0.0"))
        {
            try
            {
                var client = new AutoUpdateClient { SynchronizationContext = new SynchronizationContext() };
                // The offer, with the hash of the 200000-byte file, must be fetched before the
                // file grows, or the hashes would agree.
                client.GetUpdateInfo().Wait();
                File.WriteAllBytes(installer, new byte[200001]);

                var failure = Assert.Throws<AggregateException>(() => client.DownloadUpdate().Wait());
                Assert.IsType<AutoUpdateException>(failure.InnerException);
                Assert.Equal("Integrity verification of the downloaded file failed.", failure.InnerException.Message);
                // No temporary file path is kept after a failed integrity check.
                Assert.Null(client.TemporaryFile.Path);
            }
            finally
            {
                service.Kill();
            }
        }
    }

    [Fact]
    public void DownloadFailsWithTheLibrarysExceptionWhenTheServerIsGone()
    {
        var client = new AutoUpdateClient { SynchronizationContext = new SynchronizationContext() };
        using (var service = StartUpdateService("2.0.0"))
        {
            client.GetUpdateInfo().Wait();
            service.Kill();
            service.WaitForExit();
        }

        var failure = Assert.Throws<AggregateException>(() => client.DownloadUpdate().Wait());
        Assert.IsType<AutoUpdateException>(failure.InnerException);
        Assert.StartsWith("Unable to download the update. ", failure.InnerException.Message);
    }

    [Fact]
    public void InstallerGetsTheArgumentsAndReinstallModeOnADowngrade()
    {
        var log = Path.Combine(TestSupport.NewFolder(), "msiexec.log");
        // Path of the log in which the msiexec found through PATH below is expected to record each
        // command line it receives.
        Environment.SetEnvironmentVariable("MSIEXEC_LOG", log);
        // Puts the test's own msiexec folder first on PATH, joined with ':', so launching the
        // installer runs it instead of any real msiexec.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "msiexec") + ":" + Environment.GetEnvironmentVariable("PATH"));
        using (var service = StartUpdateService("2.0.0"))
        {
            var client = new AutoUpdateClient { SynchronizationContext = new SynchronizationContext() };
            var progress = 0;
            // Keeps the highest percentage reported, since events posted through the pool may
            // arrive out of order.
            client.DownloadProgressChanged += (sender, e) => progress = Math.Max(progress, e.ProgressPercentage);
            client.GetUpdateInfo().Wait();
            client.DownloadUpdate().Wait();
            service.Kill();
            Assert.True(File.Exists(client.TemporaryFile.Path));

            // Each launch is expected to add two lines to the log, the first holding the command
            // line, so the second launch's command ends up at index 2.
            client.LaunchInstaller(false);
            WaitForLines(log, 2);
            // Subscribed only after the first launch, so just the second command line carries the
            // extra argument; it is expected ahead of REINSTALLMODE=amus, the downgrade flag.
            client.InstallingUpdate += (sender, e) => e.InstallerArguments += " LOGFILE=install.log";
            client.LaunchInstaller(true);
            WaitForLines(log, 4);

            var lines = File.ReadAllLines(log);
            Assert.Equal($"msiexec /i {client.TemporaryFile.Path} /qn", lines[0]);
            Assert.Equal($"msiexec /i {client.TemporaryFile.Path} /qn LOGFILE=install.log REINSTALLMODE=amus", lines[2]);
            // Gives progress events still queued on the thread pool time to land before checking
            // that 100 was reached.
            Thread.Sleep(200);
            Assert.Equal(100, progress);
        }
    }

    /// <summary>
    /// Polls up to 100 times at 100 ms, about ten seconds, until the file exists with at least
    /// count lines; on timeout it returns silently and the assertions that follow report the
    /// failure.
    /// </summary>
    private static void WaitForLines(string file, int count)
    {
        for (var tries = 0; tries < 100 && (!File.Exists(file) || File.ReadAllLines(file).Length < count); tries++)
        {
            Thread.Sleep(100);
        }
    }
}
