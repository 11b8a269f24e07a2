/*
 * Tests the signature download path: the timer-driven download service against a local server
 * process, the zip parser that unpacks signatures, a timestamp and settings, and the push of
 * signatures into mailboxes. Zip builds in-memory archives from name and text pairs. The tests
 * share the AgentConfiguration.Current singleton and set each field they rely on.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using FenleVik.SignatureAgent.BusinessLogic;
using FenleVik.SignatureAgent.BusinessLogic.SignatureDownload;
using FenleVik.SignatureAgent.SignatureDownloadService;
using Xunit;

public class SignatureDownloadTests
{
    private static MemoryStream Zip(params string[] namesAndTexts)
    {
        var stream = new MemoryStream();
        // The archive is opened with leaveOpen true, so the stream survives the disposal that
        // writes the zip directory. The position is then reset for reading.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            for (var i = 0; i < namesAndTexts.Length; i += 2)
            {
                using (var writer = new StreamWriter(zip.CreateEntry(namesAndTexts[i]).Open()))
                {
                    writer.Write(namesAndTexts[i + 1]);
                }
            }
        }
        stream.Position = 0;
        return stream;
    }

    [Fact]
    public void DownloadServiceTicksDownloadAllThenOnlyChangesWhenDue()
    {
        var server = TestSupport.NewFolder();
        var files = TestSupport.NewFolder();
        TestSupport.Write(server, "ann-at-example.com/signature.htm", "<b>Ann</b>");
        TestSupport.Write(server, "bob-at-example.com/signature.htm", "<b>Bob</b>");
        TestSupport.Write(server, "default.htm", "<b>Example</b>");
        // The server program serves the server folder on a free port. Clearing both last-download
        // times makes the first tick a full download.
        var port = TestSupport.FreePort();
        var settings = AgentConfiguration.Current;
        settings.SignatureDownloadUrl = $"http://127.0.0.1:{port}/sig-all-folders.php";
        settings.SignatureFilesFolder = files;
        settings.DownloadIntervalHours = 1;
        settings.LastDownloadLocalTime = null;
        settings.LastDownloadServerTime = null;
        settings.Office365Password = null;

        using (var process = TestSupport.StartStandIn("SignatureServer.exe", $"\"{server}\" {port}", port))
        {
            try
            {
                var service = new DownloadService();
                // TimerCallback is called directly instead of through a timer. The recorded time
                // is also saved to the configuration file, which is read here as UTF-16.
                service.TimerCallback(null);
                Assert.Equal("<b>Bob</b>", File.ReadAllText(Path.Combine(files, "bob-at-example.com", "signature.htm")));
                Assert.True(File.Exists(Path.Combine(files, "default.htm")));
                Assert.NotNull(settings.LastDownloadServerTime);
                Assert.NotNull(settings.LastDownloadLocalTime);
                Assert.Contains("<LastDownloadServerTime>", File.ReadAllText(AgentConfiguration.FileName, Encoding.Unicode));

                // The pause puts the server-side change at least a second after the recorded
                // download, so it differs even at whole-second precision.
                Thread.Sleep(1100);
                TestSupport.Write(server, "ann-at-example.com/signature.htm", "<b>Ann, new title</b>");
                File.Delete(Path.Combine(files, "bob-at-example.com", "signature.htm"));
                service.TimerCallback(null);
                // The next tick does not fetch the change yet. Bob's file is deleted locally to
                // show whether it gets restored.
                Assert.Equal("<b>Ann</b>", File.ReadAllText(Path.Combine(files, "ann-at-example.com", "signature.htm")));

                // After enough ticks a changes-only download falls due: ann's newer file arrives,
                // while bob's file, unchanged on the server, stays missing.
                for (var tick = 2; tick <= 20; tick++)
                {
                    service.TimerCallback(null);
                }
                Assert.Equal("<b>Ann, new title</b>", File.ReadAllText(Path.Combine(files, "ann-at-example.com", "signature.htm")));
                Assert.False(File.Exists(Path.Combine(files, "bob-at-example.com", "signature.htm")));

                Thread.Sleep(1100);
                TestSupport.Write(server, "bob-at-example.com/signature.htm", "<b>Bob, new title</b>");
                // With a two-hour interval, thirty more ticks fetch nothing. Once the interval is
                // back to one hour, the ticks already counted are enough, and a single tick brings
                // bob's new file.
                settings.DownloadIntervalHours = 2;
                for (var tick = 1; tick <= 30; tick++)
                {
                    service.TimerCallback(null);
                }
                Assert.False(File.Exists(Path.Combine(files, "bob-at-example.com", "signature.htm")));
                settings.DownloadIntervalHours = 1;
                service.TimerCallback(null);
                Assert.Equal("<b>Bob, new title</b>", File.ReadAllText(Path.Combine(files, "bob-at-example.com", "signature.htm")));
            }
            finally
            {
                process.Kill();
            }
        }
    }

    [Fact]
    public void ParserStripsTheUserPrefixAndAddsTheSignatureName()
    {
        var folder = TestSupport.NewFolder();
        var parser = new SignatureDownloadParser(Zip(
            "ann-at-example.com/signature.htm", "<b>Ann</b>",
            "config.xml", "<signatureConfig><setDefaultSignature>false</setDefaultSignature><disableImageBlocking>true</disableImageBlocking></signatureConfig>",
            "timestamp.txt", "2026-12-18 09:30:05"));
        // The user prefix is stripped from entry paths and the name Sales is prepended to the file
        // name. timestamp.txt sets LastDownloadServerTime, and config.xml becomes the returned
        // settings.
        var config = parser.Extract(folder, "ann-at-example.com", "Sales");

        Assert.Equal("<b>Ann</b>", File.ReadAllText(Path.Combine(folder, "Sales signature.htm")));
        Assert.Equal(new DateTime(2026, 12, 18, 9, 30, 5), parser.LastDownloadServerTime);
        Assert.False(config.SetDefaultSignature);
        Assert.True(config.DisableImageBlocking);
    }

    [Fact]
    public void ParserSkipsEntriesOutsideTheFolderAndRejectsABadTimestamp()
    {
        var parent = TestSupport.NewFolder();
        var folder = Path.Combine(parent, "signatures");
        // Entries are handled in order. The escaping entry is skipped and ann's file is written
        // before the bad timestamp makes Extract throw. The target folder does not exist
        // beforehand and is created.
        var parser = new SignatureDownloadParser(Zip("../escaped.htm", "x", "ann-at-example.com/signature.htm", "ok", "timestamp.txt", "yesterday"));

        var exception = Assert.Throws<SignatureDownloadException>(() => parser.Extract(folder));
        Assert.Contains("yesterday", exception.Message);
        Assert.False(File.Exists(Path.Combine(parent, "escaped.htm")));
        Assert.True(File.Exists(Path.Combine(folder, "ann-at-example.com", "signature.htm")));
    }

    [Fact]
    public void Office365PushSetsEachMailboxAndListsTheRefusedOnes()
    {
        var mailboxes = TestSupport.NewFolder();
        var files = TestSupport.NewFolder();
        // The environment variable names a folder with one subfolder per mailbox. Ann's holds a
        // password file matching the configured password, and bob's holds a file named denied.
        Environment.SetEnvironmentVariable("FENLEVIK_EWS_ROOT", mailboxes);
        foreach (var user in new[] { "ann@example.com", "bob@example.com" })
        {
            Directory.CreateDirectory(Path.Combine(mailboxes, user));
            TestSupport.Write(files, user.Replace("@", "-at-") + "/signature.htm", "<b>" + user + "</b>");
            TestSupport.Write(files, user.Replace("@", "-at-") + "/signature.txt", user);
        }
        TestSupport.Write(mailboxes, "ann@example.com/password.txt", "right");
        TestSupport.Write(mailboxes, "bob@example.com/denied", string.Empty);
        var settings = AgentConfiguration.Current;
        settings.SignatureFilesFolder = files;
        settings.Office365EmailAddress = "ann@example.com";
        settings.Office365PasswordDecrypted = "right";

        // A mailbox that refuses the change is reported in the returned list rather than thrown,
        // and the other mailboxes are still set.
        var errors = new SignatureDownloader(null, null, null).PushToOffice365();

        Assert.Equal(new[] { "Could not set the Office 365 signature on mailbox <bob@example.com>. Check that you have full permission to this mailbox." }, errors);
        var options = File.ReadAllText(Path.Combine(mailboxes, "ann@example.com", "OWA.UserOptions.json"));
        Assert.Contains("<b>ann@example.com</b>", options);
        Assert.Contains("\"autoaddsignature\": true", options);

        settings.Office365PasswordDecrypted = "wrong";
        // A wrong password is not collected as an error. It surfaces as a WebException with a 401
        // status.
        var refused = Assert.Throws<WebException>(() => new SignatureDownloader(null, null, null).PushToOffice365());
        Assert.Contains("(401) Unauthorized", refused.Message);
    }
}
