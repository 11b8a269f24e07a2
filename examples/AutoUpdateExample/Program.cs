// Calls the auto-update library as an application would.
// Usage: AutoUpdateExample check | download | install [<more installer arguments>]
using System;
using System.Threading;
using FenleVik.SignatureAgent.AutoUpdate;

internal static class Program
{
    /// <summary>
    /// Returns 0 on success, 1 when an AutoUpdateException surfaces directly or inside a task's
    /// AggregateException, and 2 for an unknown command.
    /// </summary>
    private static int Main(string[] args)
    {
        var client = new AutoUpdateClient();
        try
        {
            switch (args.Length > 0 ? args[0] : string.Empty)
            {
                case "check":
                    // The event may fire on another thread. This event object lets Main wait up to
                    // 2 seconds for it before asking the service directly and reporting why
                    // nothing was offered.
                    var available = new ManualResetEventSlim();
                    client.UpdateAvailable += (sender, e) =>
                    {
                        Console.WriteLine("Update available: {0} (IsUpdateAvailable {1}, IsDowngradeRequired {2})",
                            e.AutoUpdateResponse.LatestVersion, e.AutoUpdateResponse.IsUpdateAvailable, e.AutoUpdateResponse.IsDowngradeRequired);
                        available.Set();
                    };
                    // Wait wraps a task failure in an AggregateException, which the first catch
                    // filter handles.
                    client.CheckForUpdateBackground().Wait();
                    if (!available.Wait(2000))
                    {
                        var response = client.GetUpdateInfo().Result;
                        Console.WriteLine("No newer version than {0}: the service offers {1} (IsDowngradeRequired {2})",
                            AppInformation.Version, response.LatestVersion, response.IsDowngradeRequired);
                    }
                    break;
                case "download":
                case "install":
                    // The update information is fetched first so its version can be printed and
                    // its downgrade flag passed to LaunchInstaller.
                    var updateInfo = client.GetUpdateInfo().Result;
                    client.DownloadProgressChanged += (sender, e) => Console.WriteLine("Downloaded {0} %", e.ProgressPercentage);
                    client.DownloadUpdate().Wait();
                    Thread.Sleep(200);
                    Console.WriteLine("Downloaded version {0} to {1}", updateInfo.LatestVersion, client.TemporaryFile.Path);
                    if (args[0] == "install")
                    {
                        client.InstallingUpdate += (sender, e) =>
                        {
                            if (args.Length > 1)
                            {
                                // For example, "install /quiet /log x" appends " /quiet /log x"
                                // after the client's own arguments. The handler is attached before
                                // LaunchInstaller so that it runs.
                                e.InstallerArguments += " " + string.Join(" ", args, 1, args.Length - 1);
                            }
                            Console.WriteLine("Installing with arguments: {0}", e.InstallerArguments);
                        };
                        client.LaunchInstaller(updateInfo.IsDowngradeRequired);
                    }
                    break;
                default:
                    Console.Error.WriteLine("Usage: AutoUpdateExample check | download | install [<more installer arguments>]");
                    return 2;
            }
            return 0;
        }
        catch (AggregateException exception) when (exception.Flatten().InnerException is AutoUpdateException)
        {
            // Flatten unwraps nested AggregateExceptions, so a failure inside a task started by
            // another task still matches, and InnerException is its first inner exception.
            Console.WriteLine(exception.Flatten().InnerException.Message);
            return 1;
        }
        catch (AutoUpdateException exception)
        {
            Console.WriteLine(exception.Message);
            return 1;
        }
    }
}
