using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

// The settings are process-wide singletons, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class TestSupport
{
    public static string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "signature-agent-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static string Write(string folder, string relativePath, string text)
    {
        var path = Path.Combine(folder, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>Drops a settings singleton so that the next read loads its file again.</summary>
    public static T Reload<T>()
    {
        typeof(T).GetField("current", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        return (T)typeof(T).GetProperty("Current").GetValue(null);
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Starts a stand-in program from the test output folder under Mono and waits until it listens.</summary>
    public static Process StartStandIn(string program, string arguments, int port)
    {
        var process = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program)}\" {arguments}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        });
        for (var tries = 0; tries < 100; tries++)
        {
            try
            {
                using (new TcpClient("127.0.0.1", port))
                {
                    return process;
                }
            }
            catch (SocketException)
            {
                Thread.Sleep(100);
            }
        }
        process.Kill();
        throw new TimeoutException(program + " did not start.");
    }
}
