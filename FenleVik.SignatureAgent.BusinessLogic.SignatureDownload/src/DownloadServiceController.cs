using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;

namespace FenleVik.SignatureAgent.BusinessLogic.SignatureDownload
{
    /// <summary>
    /// A controller for restarting the Microsoft Exchange Transport and FenleVik Signature Download services.
    /// </summary>
    public class DownloadServiceController
    {
        private const string MsExchangeTransportServiceName = "MsExchangeTransport";
        private const string SignatureDownloadServiceName = "SignatureDownloadService";
        private const string ExchangeTransportServiceStoppingMessage = "Stopping Microsoft Exchange Transport Service (MsExchangeTransport)...";
        private const string ExchangeTransportServiceStartingMessage = "Starting Microsoft Exchange Transport Service (MsExchangeTransport)...";
        private const string SignatureDownloadServiceStoppingMessage = "Stopping FenleVik Signature Download Service (SignatureDownloadService)...";
        private const string SignatureDownloadServiceStartingMessage = "Starting FenleVik Signature Download Service (SignatureDownloadService)...";
        private static readonly TimeSpan ServiceStartTimeout = TimeSpan.FromMinutes(5);
        private int percentageComplete;
        private int servicesAlreadyRestarted;
        private bool errorOccurred;
        private readonly BackgroundWorker backgroundWorker = new();

        /// <summary>
        /// Initializes a new instance of the <see cref="DownloadServiceController"/> class.
        /// </summary>
        /// <param name="signatureDownloadUrl">
        /// The signature download URL.
        /// </param>
        /// <param name="office365EmailAddress">
        /// The Office 365 email address.
        /// </param>
        /// <param name="office365Password">
        /// The Office 365 password.
        /// </param>
        /// <param name="restartMsExchangeTransport">
        /// True to restart the Microsoft Exchange Transport service.
        /// </param>
        /// <param name="restartSignatureDownloadService">
        /// True to restart the FenleVik Signature Download service.
        /// </param>
        public DownloadServiceController(
            string signatureDownloadUrl,
            string office365EmailAddress,
            string office365Password,
            bool restartMsExchangeTransport,
            bool restartSignatureDownloadService)
        {
            if (!restartMsExchangeTransport && !restartSignatureDownloadService)
            {
                throw new InvalidOperationException("At least one service must be restarted.");
            }

            this.SignatureDownloadUrl = signatureDownloadUrl;
            this.Office365EmailAddress = office365EmailAddress;
            this.Office365Password = office365Password;
            this.RestartMsExchangeTransport = restartMsExchangeTransport;
            this.RestartSignatureDownloadService = restartSignatureDownloadService;
            this.ServiceRestartAction = ServiceRestartAction.Restart;

            this.backgroundWorker.WorkerReportsProgress = true;
            this.backgroundWorker.DoWork += this.backgroundWorker_DoWork;
        }

        /// <summary>
        /// Gets or sets the signature download URL.
        /// </summary>
        public string SignatureDownloadUrl { get; set; }

        /// <summary>
        /// Gets or sets the Office 365 email address.
        /// </summary>
        public string Office365EmailAddress { get; set; }

        /// <summary>
        /// Gets or sets the Office 365 password.
        /// </summary>
        public string Office365Password { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to restart the Microsoft Exchange Transport service.
        /// </summary>
        public bool RestartMsExchangeTransport { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to restart the FenleVik Signature Download service.
        /// </summary>
        public bool RestartSignatureDownloadService { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to download all signatures or only signatures modified since the ast download.
        /// </summary>
        private bool DownloadAllSignatures { get; set; }

        /// <summary>
        /// Gets or sets the server time at which the last signature download was performed.
        /// </summary>
        public DateTime LastDownloadServerTime { get; set; }

        /// <summary>
        /// Gets or sets the service restart action.
        /// </summary>
        private ServiceRestartAction ServiceRestartAction { get; set; }

        /// <summary>
        /// Gets the number of services that will be restarted.
        /// </summary>
        private int ServicesToRestart
        {
            get
            {
                if (this.RestartMsExchangeTransport && this.RestartSignatureDownloadService)
                {
                    return 2;
                }
                else if (this.RestartMsExchangeTransport || this.RestartSignatureDownloadService)
                {
                    return 1;
                }
                else
                {
                    // Force exception to be thrown from constructor
                    return 0;
                }
            }
        }

        /// <summary>
        /// Occurs when the progress of the background operation changes.
        /// </summary>
        public event ProgressChangedEventHandler ProgressChanged
        {
            add
            {
                this.backgroundWorker.ProgressChanged += value;
            }

            remove
            {
                this.backgroundWorker.ProgressChanged -= value;
            }
        }

        /// <summary>
        /// Occurs when the background operation has completed, has been cancelled, or has raised an exception.
        /// </summary>
        public event RunWorkerCompletedEventHandler RunWorkerCompleted
        {
            add
            {
                this.backgroundWorker.RunWorkerCompleted += value;
            }

            remove
            {
                this.backgroundWorker.RunWorkerCompleted -= value;
            }
        }

        /// <summary>
        /// Starts restarting the selected services.
        /// </summary>
        public void RestartServices()
        {
            this.DownloadAllSignatures = false;
            this.errorOccurred = false;
            this.percentageComplete = 0;
            this.servicesAlreadyRestarted = 0;
            this.backgroundWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Starts downloading all email signatures.
        /// </summary>
        public void DownloadSignatures()
        {
            this.DownloadAllSignatures = true;
            this.errorOccurred = false;
            this.percentageComplete = 0;
            this.servicesAlreadyRestarted = 0;
            this.backgroundWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Performs the services restart in a background thread.
        /// </summary>
        /// <param name="sender">
        /// The sending object.
        /// </param>
        /// <param name="e">
        /// The event data.
        /// </param>
        private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            if (this.RestartMsExchangeTransport)
            {
                try
                {
                    using var msExchangeTransportService = new ServiceController(MsExchangeTransportServiceName);

                    if (this.ServiceRestartAction != ServiceRestartAction.StartOnly)
                    {
                        this.percentageComplete = 0;
                        this.backgroundWorker.ReportProgress(this.percentageComplete, ExchangeTransportServiceStoppingMessage);
                        using (var stopExchangeTransportServiceTimer = new Timer())
                        {
                            stopExchangeTransportServiceTimer.Interval = 500;
                            stopExchangeTransportServiceTimer.Elapsed += this.stopExchangeTransportServiceTimer_Tick;
                            stopExchangeTransportServiceTimer.Start();

                            if (msExchangeTransportService.Status != ServiceControllerStatus.Stopped && msExchangeTransportService.Status != ServiceControllerStatus.StopPending)
                            {
                                msExchangeTransportService.Stop();
                            }

                            msExchangeTransportService.WaitForStatus(ServiceControllerStatus.Stopped);
                            stopExchangeTransportServiceTimer.Stop();
                        }
                    }

                    if (this.ServiceRestartAction != ServiceRestartAction.StopOnly)
                    {
                        this.percentageComplete = (int)Math.Round(50M / this.ServicesToRestart, 0);
                        this.backgroundWorker.ReportProgress(this.percentageComplete, ExchangeTransportServiceStartingMessage);
                        using (var startExchangeTransportServiceTimer = new Timer())
                        {
                            startExchangeTransportServiceTimer.Interval = 500;
                            startExchangeTransportServiceTimer.Elapsed += this.startExchangeTransportServiceTimer_Tick;
                            startExchangeTransportServiceTimer.Start();

                            msExchangeTransportService.Start();
                            msExchangeTransportService.WaitForStatus(ServiceControllerStatus.Running, ServiceStartTimeout);
                            startExchangeTransportServiceTimer.Stop();

                            this.percentageComplete = (int)Math.Round(100M / this.ServicesToRestart, 0);
                            this.backgroundWorker.ReportProgress(this.percentageComplete, ExchangeTransportServiceStartingMessage);
                        }
                    }

                    this.servicesAlreadyRestarted++;
                    Thread.Sleep(500);
                }
                catch (InvalidOperationException ex)
                {
                    this.errorOccurred = true;

                    SentryHelper.CaptureHandledException(ex);

                    throw new ServiceRestartException(
                        $"The Microsoft Exchange Transport Service could not be restarted. Details:\r\n{ex.Message}",
                        ex);
                }
                catch (Win32Exception ex)
                {
                    this.errorOccurred = true;

                    SentryHelper.CaptureHandledException(ex);

                    throw new ServiceRestartException(
                        $"The Microsoft Exchange Transport Service could not be restarted. Details:\r\n{ex.Message}",
                        ex);
                }
            }

            if (this.RestartSignatureDownloadService)
            {
                try
                {
                    using var fenleVikService = new ServiceController(SignatureDownloadServiceName);

                    if (this.ServiceRestartAction != ServiceRestartAction.StartOnly)
                    {
                        this.percentageComplete = (int)Math.Round(100M / this.ServicesToRestart * this.servicesAlreadyRestarted, 0);
                        this.backgroundWorker.ReportProgress(this.percentageComplete, SignatureDownloadServiceStoppingMessage);
                        using (var stopSignatureDownloadServiceTimer = new Timer())
                        {
                            stopSignatureDownloadServiceTimer.Interval = 500;
                            stopSignatureDownloadServiceTimer.Elapsed += this.stopSignatureDownloadServiceTimer_Tick;
                            stopSignatureDownloadServiceTimer.Start();

                            if (fenleVikService.Status != ServiceControllerStatus.Stopped && fenleVikService.Status != ServiceControllerStatus.StopPending)
                            {
                                fenleVikService.Stop();
                            }

                            fenleVikService.WaitForStatus(ServiceControllerStatus.Stopped);
                            stopSignatureDownloadServiceTimer.Stop();
                        }
                    }

                    if (this.DownloadAllSignatures)
                    {
                        // Don't overwrite signatures already set by the MS Transport Service method above.
                        if (this.percentageComplete < 50)
                        {
                            this.percentageComplete = 50;
                        }

                        this.backgroundWorker.ReportProgress(this.percentageComplete, "Downloading signatures...");
                        var signatureDownloader = new SignatureDownloader(this.SignatureDownloadUrl, this.Office365EmailAddress, this.Office365Password);
                        e.Result = signatureDownloader.DownloadSignatures(true);
                        this.LastDownloadServerTime = signatureDownloader.LastDownloadServerTime;
                    }

                    if (this.ServiceRestartAction != ServiceRestartAction.StopOnly)
                    {
                        this.percentageComplete = (int)Math.Round(100M / this.ServicesToRestart * (this.servicesAlreadyRestarted + 0.5M), 0);
                        this.backgroundWorker.ReportProgress(this.percentageComplete, SignatureDownloadServiceStartingMessage);
                        using (var startSignatureDownloadServiceTimer = new Timer())
                        {
                            startSignatureDownloadServiceTimer.Interval = 500;
                            startSignatureDownloadServiceTimer.Elapsed += this.startSignatureDownloadServiceTimer_Tick;
                            startSignatureDownloadServiceTimer.Start();

                            fenleVikService.Start();
                            fenleVikService.WaitForStatus(ServiceControllerStatus.Running, ServiceStartTimeout);
                            startSignatureDownloadServiceTimer.Stop();

                            this.percentageComplete = (int)Math.Round(100M / (this.ServicesToRestart - this.servicesAlreadyRestarted), 0);
                            this.backgroundWorker.ReportProgress(this.percentageComplete, SignatureDownloadServiceStartingMessage);
                        }
                    }
                }
                catch (InvalidOperationException ex)
                {
                    SentryHelper.CaptureHandledException(ex);

                    throw new ServiceRestartException(
                        $"The FenleVik Signature Download Service could not be restarted. Details:\r\n{ex.Message}",
                        ex);
                }
                catch (Win32Exception ex)
                {
                    SentryHelper.CaptureHandledException(ex);

                    throw new ServiceRestartException(
                        $"The FenleVik Signature Download Service could not be restarted. Details:\r\n{ex.Message}",
                        ex);
                }
            }

            if (this.percentageComplete < 100)
            {
                this.percentageComplete = 100;
                this.backgroundWorker.ReportProgress(100, "Completed");
            }
        }

        /// <summary>
        /// Posts progress updates while Exchange Transport Service is stopping.
        /// </summary>
        /// <param name="sender">
        /// The sender object.
        /// </param>
        /// <param name="e">
        /// The event data.
        /// </param>
        private void stopExchangeTransportServiceTimer_Tick(object sender, ElapsedEventArgs e)
        {
            if (!this.errorOccurred)
            {
                var estimatedProgressForFinishedServices = 100M / this.ServicesToRestart * (this.servicesAlreadyRestarted + 0.5M);
                var percentageCompleteIncrement = 10 / this.ServicesToRestart;
                int newPercentageComplete;

                if (this.percentageComplete < estimatedProgressForFinishedServices)
                {
                    // Add to an estimated ten second stop wait time
                    newPercentageComplete = Interlocked.Add(ref this.percentageComplete, percentageCompleteIncrement);
                }
                else
                {
                    // Updated with estimated progress of finished services in case the time estimation is wrong
                    newPercentageComplete = (int)Math.Round(estimatedProgressForFinishedServices, 0);
                }

                this.backgroundWorker.ReportProgress(newPercentageComplete, ExchangeTransportServiceStoppingMessage);
            }
        }

        /// <summary>
        /// Posts progress updates while Exchange Transport Service is starting.
        /// </summary>
        /// <param name="sender">
        /// The sender object.
        /// </param>
        /// <param name="e">
        /// The event data.
        /// </param>
        private void startExchangeTransportServiceTimer_Tick(object sender, ElapsedEventArgs e)
        {
            if (!this.errorOccurred)
            {
                var estimatedProgressForFinishedServices = 100M / this.ServicesToRestart * (this.servicesAlreadyRestarted + 1);
                var percentageCompleteIncrement = 10 / this.ServicesToRestart;
                int newPercentageComplete;

                if (this.percentageComplete < estimatedProgressForFinishedServices)
                {
                    // Add to an estimated ten second start wait time
                    newPercentageComplete = Interlocked.Add(ref this.percentageComplete, percentageCompleteIncrement);
                }
                else
                {
                    // Updated with estimated progress of finished services in case the time estimation is wrong
                    newPercentageComplete = (int)Math.Round(estimatedProgressForFinishedServices, 0);
                }

                if (newPercentageComplete == 100)
                {
                    this.backgroundWorker.ReportProgress(newPercentageComplete, "Completed");
                }
                else
                {
                    this.backgroundWorker.ReportProgress(newPercentageComplete, ExchangeTransportServiceStartingMessage);
                }
            }
        }

        /// <summary>
        /// Posts progress updates while Signature Download Service is stopping.
        /// </summary>
        /// <param name="sender">
        /// The sender object.
        /// </param>
        /// <param name="e">
        /// The event data.
        /// </param>
        private void stopSignatureDownloadServiceTimer_Tick(object sender, ElapsedEventArgs e)
        {
            if (!this.errorOccurred)
            {
                var estimatedProgressForFinishedServices = 100M / this.ServicesToRestart * (this.servicesAlreadyRestarted + 0.5M);
                var percentageCompleteIncrement = 10 / this.ServicesToRestart;
                int newPercentageComplete;

                if (this.percentageComplete < estimatedProgressForFinishedServices)
                {
                    // Add to an estimated ten second stop wait time
                    newPercentageComplete = Interlocked.Add(ref this.percentageComplete, percentageCompleteIncrement);
                }
                else
                {
                    // Updated with estimated progress of finished services in case the time estimation is wrong
                    newPercentageComplete = (int)Math.Round(estimatedProgressForFinishedServices, 0);
                }

                this.backgroundWorker.ReportProgress(newPercentageComplete, SignatureDownloadServiceStoppingMessage);
            }
        }

        /// <summary>
        /// Posts progress updates while Signature Download Service is starting.
        /// </summary>
        /// <param name="sender">
        /// The sender object.
        /// </param>
        /// <param name="e">
        /// The event data.
        /// </param>
        private void startSignatureDownloadServiceTimer_Tick(object sender, ElapsedEventArgs e)
        {
            if (!this.errorOccurred)
            {
                var estimatedProgressForFinishedServices = 100M / this.ServicesToRestart * (this.servicesAlreadyRestarted + 1);
                var percentageCompleteIncrement = 10 / this.ServicesToRestart;
                int newPercentageComplete;

                if (this.percentageComplete < estimatedProgressForFinishedServices)
                {
                    // Add to an estimated ten second start wait time
                    newPercentageComplete = Interlocked.Add(ref this.percentageComplete, percentageCompleteIncrement);
                }
                else
                {
                    // Updated with estimated progress of finished services in case the time estimation is wrong
                    newPercentageComplete = (int)Math.Round(estimatedProgressForFinishedServices, 0);
                }

                if (newPercentageComplete == 100)
                {
                    this.backgroundWorker.ReportProgress(newPercentageComplete, "Completed");
                }
                else
                {
                    this.backgroundWorker.ReportProgress(newPercentageComplete, SignatureDownloadServiceStartingMessage);
                }
            }
        }
    }
}
