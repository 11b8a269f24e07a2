/*
 * Asks a configured update service for the latest version, downloads the installer into a
 * temporary .msi file, checks its SHA-1 hash and starts it. The calls must run in order:
 * GetUpdateInfo, run directly or through CheckForUpdateBackground, stores the download URL and
 * expected hash in fields. DownloadUpdate needs those fields and fills TemporaryFile, which
 * LaunchInstaller then starts. Work on pool threads raises its events by posting to
 * SynchronizationContext, so handlers run wherever that context sends them. Cancel sets a volatile
 * flag that the download loop reads between chunks.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Newtonsoft.Json;

namespace FenleVik.SignatureAgent.AutoUpdate
{
    /// <summary>
    /// Implements an auto update client.
    /// </summary>
    /// <example>
    /// <code>
    /// AutoUpdateClient autoUpdate = new AutoUpdateClient();
    /// autoUpdate.GetUpdateInfo();
    /// autoUpdate.DownloadUpdate();
    /// autoUpdate.LaunchInstaller(false);
    /// </code></example>
    /// <remarks>The client will not terminate the application after the installer has been lauched. This should be done immediately after the update has been downloaded.</remarks>
    public class AutoUpdateClient
    {
        /// <summary>
        /// Set by GetUpdateInfo from the response; DownloadUpdateWorker throws
        /// InvalidOperationException while it is null.
        /// </summary>
        private string downloadUrl;
        /// <summary>
        /// Compared by ordinal string equality with FileChecksumCalculator's lowercase, unprefixed
        /// hex, so the service must send the hash in that form.
        /// </summary>
        private string fileHash;
        private SynchronizationContext synchronizationContext;
        /// <summary>
        /// Volatile so that a Cancel call on another thread is seen by the download loop at its
        /// next check.
        /// </summary>
        private volatile bool isCancelled;

        /// <summary>
        /// Gets or sets the synchronization context.
        /// </summary>
        /// <value>The synchronization context.</value>
        public SynchronizationContext SynchronizationContext
        {
            get
            {
                if (synchronizationContext == null)
                {
                    // AsyncOperationManager gives the current thread's context, or a default one
                    // that posts to the thread pool. When the first read happens inside a worker
                    // running under Task.Run, the pool context is fixed here and handlers run on
                    // pool threads; a read or assignment on the caller's thread beforehand makes
                    // posts go to that thread's context instead.
                    synchronizationContext = AsyncOperationManager.SynchronizationContext;
                }
                return synchronizationContext;
            }

            set => synchronizationContext = value;
        }

        /// <summary>
        /// Replaced on each download; disposed on cancel, on a failed download or hash check, and
        /// when the installer fails to start.
        /// </summary>
        public TemporaryFile TemporaryFile { get; private set; }

        public bool IsCancelled => isCancelled;

        /// <summary>
        /// Occurs when an update is available.
        /// </summary>
        public event EventHandler<UpdateAvailableEventArgs> UpdateAvailable;

        /// <summary>
        /// Called when [update available].
        /// </summary>
        /// <param name="e">The <see cref="UpdateAvailableEventArgs"/> instance containing the event data.</param>
        protected virtual void OnUpdateAvailable(UpdateAvailableEventArgs e)
        {
            UpdateAvailable?.Invoke(this, e);
        }

        /// <summary>
        /// Occurs when the download has progressed.
        /// </summary>
        public event ProgressChangedEventHandler DownloadProgressChanged;

        /// <summary>
        /// Raises the <see cref="E:DownloadProgressChanged" /> event.
        /// </summary>
        /// <param name="e">The <see cref="System.ComponentModel.ProgressChangedEventArgs" /> containing the event data.</param>
        protected virtual void OnDownloadProgressChanged(ProgressChangedEventArgs e)
        {
            DownloadProgressChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Occurs when an update is about to be installed.
        /// </summary>
        public event EventHandler<InstallingUpdateEventArgs> InstallingUpdate;

        /// <summary>
        /// Raises the <see cref="InstallingUpdate"/> event.
        /// </summary>
        /// <param name="e">The <see cref="InstallingUpdateEventArgs"/> instance containing the event data.</param>
        protected virtual void OnInstallingUpdate(InstallingUpdateEventArgs e)
        {
            InstallingUpdate?.Invoke(this, e);
        }

        /// <summary>
        /// Checks for an update in the background.
        /// </summary>
        public Task CheckForUpdateBackground()
        {
            // With auto update disabled, the returned task is already complete and no request is
            // made.
            if (AutoUpdateConfiguration.Current.EnableAutoUpdate)
            {
                return Task.Run(() => CheckForUpdateBackgroundWorker());
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Gets the update information and raises <see cref="UpdateAvailable"/> when an update is available.
        /// </summary>
        private void CheckForUpdateBackgroundWorker()
        {
            // Blocks the pool thread on the asynchronous call; any failure faults the task
            // returned by CheckForUpdateBackground instead of reaching a handler.
            var autoUpdateResponse = GetUpdateInfo().Result;
            if (autoUpdateResponse != null &&
                autoUpdateResponse.IsUpdateAvailable)
            {
                var e = new UpdateAvailableEventArgs(autoUpdateResponse);
                // Posting makes UpdateAvailable handlers run on the context's thread and not on
                // this pool thread.
                SynchronizationContext.Post(obj => OnUpdateAvailable(e), null);
            }
        }

        public async Task<AutoUpdateResponse> GetUpdateInfo()
        {
            // With no "autoUpdate" section the method returns null without a request;
            // CheckForUpdateBackgroundWorker treats null as no update.
            if (AutoUpdateConfiguration.Current != null)
            {
                using (var httpClient = HttpClientFactory.CreateHttpClient())
                {
                    try
                    {
                        var uri = new Uri(AutoUpdateConfiguration.Current.Url);

                        HttpResponseMessage response = await httpClient.GetAsync(uri);

                        // Only status 200 is accepted; any other code, such as 204 or 404, throws
                        // below.
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            var content = await response.Content.ReadAsStringAsync();
                            // DeserializeObject returns null for empty content or a JSON null,
                            // which is turned into an AutoUpdateException.
                            var autoUpdateResponse = JsonConvert.DeserializeObject<AutoUpdateResponse>(content)
                                ?? throw new AutoUpdateException("Unable to connect to the AutoUpdate service. Empty response from server.");
                            // Kept for DownloadUpdate; each successful call overwrites the values
                            // from an earlier one.
                            downloadUrl = autoUpdateResponse.DownloadUrl;
                            fileHash = autoUpdateResponse.Hash;
                            return autoUpdateResponse;
                        }
                        else
                        {
                            throw new AutoUpdateException("Unable to connect to the AutoUpdate service. Response from server: " + response.StatusCode);
                        }
                    }
                    catch (HttpRequestException e)
                    {
                        // Transport, parse and stream failures become AutoUpdateException with the
                        // cause as inner exception; other exception types pass through unchanged.
                        throw new AutoUpdateException("Unable to connect to the AutoUpdate service.", e);
                    }
                    catch (XmlException e)
                    {
                        throw new AutoUpdateException("Unable to connect to the AutoUpdate service.", e);
                    }
                    catch (JsonException e)
                    {
                        throw new AutoUpdateException("Unable to connect to the AutoUpdate service.", e);
                    }
                    catch (IOException e)
                    {
                        throw new AutoUpdateException("Unable to connect to the AutoUpdate service.", e);
                    }
                }
            }
            else
            {
                return null;
            }
        }


        public Task DownloadUpdate()
        {
            return Task.Run(() => DownloadUpdateWorker());
        }

        private void DownloadUpdateWorker()
        {
            if (downloadUrl == null)
            {
                throw new InvalidOperationException();
            }

            // Clears an earlier Cancel so that a new download can run.
            isCancelled = false;

            try
            {
                long receivedBytes = 0;
                decimal lastPercentage = 0;

                using (var httpClient = HttpClientFactory.CreateHttpClient())
                {
                    HttpResponseMessage response = httpClient.GetAsync(downloadUrl).GetAwaiter().GetResult();
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        // GetAsync with its default completion option has already read the whole
                        // body before returning, so the progress below tracks copying to disk
                        // rather than network transfer.
                        using (var responseStream = response.Content.ReadAsStreamAsync().Result)
                        {
                            // Null when the server sends no Content-Length; then no percentages
                            // are posted in the loop and only the final 100 is reported.
                            var totalBytes = response.Content.Headers.ContentLength;

                            // Deletes the installer from any earlier download before a new path is
                            // chosen.
                            TemporaryFile?.Dispose();
                            TemporaryFile = new TemporaryFile(extension: ".msi");

                            // CreateNew throws if the file already exists; TemporaryFile picked a
                            // path that did not exist when it was built.
                            using (var fileStream = new FileStream(TemporaryFile.Path, FileMode.CreateNew))
                            {
                                byte[] buffer = new byte[8192];

                                int count;
                                // The flag is checked after each Read, so a cancel takes effect
                                // before the chunk just read is written.
                                while ((count = responseStream.Read(buffer, 0, buffer.Length)) > 0 &&
                                       !isCancelled)
                                {
                                    fileStream.Write(buffer, 0, count);
                                    Array.Clear(buffer, 0, count);

                                    receivedBytes += count;

                                    if (totalBytes != null)
                                    {
                                        // Decimal keeps the fraction: with 1,000,000 total bytes,
                                        // 7 chunks of 8192 give 57,344 bytes, which is 5.7344
                                        // percent.
                                        decimal percentage = (decimal)receivedBytes / totalBytes.Value * 100;

                                        // Posts only when at least 5 points have passed since the
                                        // last report; 5.7344 minus 0 qualifies, and the next
                                        // report waits for 10.7344. Values of 100 are left for the
                                        // single final report below.
                                        if (percentage < 100 && percentage - lastPercentage >= 5)
                                        {
                                            // To avoid socket errors when the agent closes right after a download finished, we wait until there is something more to communicate to the agent.
                                            lastPercentage = percentage;
                                            // The cast truncates, so 5.7344 is reported as 5.
                                            var e = new ProgressChangedEventArgs((int)lastPercentage, null);
                                            SynchronizationContext.Post(obj => OnDownloadProgressChanged(e), null);
                                        }
                                    }
                                }
                            }
                        }

                        // After a cancel the file is deleted and the method returns normally, so
                        // the DownloadUpdate task succeeds; callers tell the cases apart through
                        // IsCancelled.
                        if (isCancelled)
                        {
                            TemporaryFile?.Dispose();
                        }
                        else
                        {
                            // Make sure the last progress percentage is communicated to the agent before downloading the file has finished.
                            var e = new ProgressChangedEventArgs(100, null);
                            SynchronizationContext.Post(obj => OnDownloadProgressChanged(e), null);
                            // The file stream was closed at the end of its using block, so the
                            // hash covers the complete file; on a mismatch the file is deleted
                            // before the exception is thrown.
                            if (FileChecksumCalculator.ComputeHash(TemporaryFile.Path) != fileHash)
                            {
                                TemporaryFile?.Dispose();
                                throw new AutoUpdateException("Integrity verification of the downloaded file failed.");
                            }
                        }
                    }
                    else
                    {
                        throw new AutoUpdateException(string.Format("Unable to download the update. Response from server: {0}", response.StatusCode));
                    }
                }
            }
            catch (HttpRequestException e)
            {
                // Only HttpRequestException is wrapped and cleaned up here; other exceptions
                // propagate as they are.
                TemporaryFile?.Dispose();
                throw new AutoUpdateException("Unable to download the update. " + e.Message, e);
            }
        }

        /// <summary>
        /// Launches the installer.
        /// </summary>
        /// <exception cref="AutoUpdateException">Unable to start the update installer.</exception>
        public void LaunchInstaller(bool isDowngrade)
        {
            // Handlers of InstallingUpdate run synchronously on the caller's thread and may
            // replace the configured installer arguments before the launch.
            var e = new InstallingUpdateEventArgs();
            e.InstallerArguments = AutoUpdateConfiguration.Current.InstallerArguments;
            OnInstallingUpdate(e);

            var reinstallDowngradeArguments = e.InstallerArguments;
            if (isDowngrade)
            {
                if (reinstallDowngradeArguments == null)
                {
                    // REINSTALLMODE=amus makes Windows Installer reinstall every file regardless
                    // of version and rewrite machine and user registry entries and shortcuts, so
                    // older files replace newer ones.
                    reinstallDowngradeArguments = "REINSTALLMODE=amus";
                }
                else
                {
                    reinstallDowngradeArguments = reinstallDowngradeArguments + " REINSTALLMODE=amus";
                }
            }

            try
            {
                // With arguments, the command becomes, for example, msiexec /i "<temp path>.msi"
                // /qn; without them, the .msi is opened through its shell file association.
                if (!string.IsNullOrEmpty(reinstallDowngradeArguments))
                {
                    string arguments = "/i \"" + TemporaryFile.Path + "\" " + reinstallDowngradeArguments;
                    Process.Start("msiexec", arguments);
                }
                else
                {
                    Process.Start(TemporaryFile.Path);
                }
            }
            catch (Win32Exception e1)
            {
                // Win32Exception means the process could not be started; the installer file is
                // deleted before the exception is rethrown.
                TemporaryFile?.Dispose();
                throw new AutoUpdateException("Unable to start the update installer. " + e1.Message, e1);
            }
        }

        /// <summary>
        /// Deletes the file first, then sets the flag; a running download stops after its current
        /// read.
        /// </summary>
        public void Cancel()
        {
            TemporaryFile?.Dispose();
            isCancelled = true;
        }
    }
}
