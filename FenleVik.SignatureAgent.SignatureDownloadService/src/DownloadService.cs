/*
 * Runs as a Windows service that polls on a thread-pool timer and decides on each tick whether to
 * fetch signatures from the configured URL. The timer first fires 30 seconds after OnStart and
 * then every five minutes, and each tick calls CanDownload and then, if allowed,
 * DownloadSignatures. The two methods share isDownloading, fiveMinuteBlocksElapsed and the
 * configuration's download times under the syncRoot lock, because timer callbacks can overlap when
 * a download is slow. The last download times are saved to the configuration so that a restart can
 * skip a download that is not yet due.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.ServiceProcess;
using System.Threading;
using FenleVik.SignatureAgent.BusinessLogic;
using FenleVik.SignatureAgent.BusinessLogic.SignatureDownload;

namespace FenleVik.SignatureAgent.SignatureDownloadService
{
    /// <summary>
    ///     The windows service responsible for downloading signatures from the server.
    /// </summary>
    public class DownloadService : ServiceBase
    {
        #region Constructors

        public DownloadService()
        {
            InitializeComponent();
            // Built with only a callback, the timer stays idle until OnStart gives it a due time
            // and period.
            timer = new Timer(TimerCallback);
        }

        #endregion

        #region Constants and Fields

        private const Int32 ThirtySecondsMilliseconds = 30000;
        private const Int32 FiveMinutesMilliseconds = 300000; // 1000 * 60 * 5

        /// <summary>
        ///     An object to help lock access to multithreaded resources.
        /// </summary>
        [NonSerialized]
        private static readonly object syncRoot = new object();

        private readonly Timer timer;

        private System.ComponentModel.IContainer components;

        /// <summary>
        ///     The number of 5-min blocks that have elapsed since the last download.
        /// </summary>
        private Int32 fiveMinuteBlocksElapsed;

        /// <summary>
        ///     Indicates whether this is the first time we are downloading since the service started.
        /// </summary>
        private Boolean isInitialDownloadSinceServiceStart = true;

        /// <summary>
        ///     Indicates whether downloading is in progress.
        /// </summary>
        private Boolean isDownloading;

        #endregion

        /// <summary>
        ///     Checks to see if the service is able to download signatures. Also updates the five-minute blocks elapsed and will
        ///     try to download if it moves from interval to interval or if this is the first time downloading since the service
        ///     started.
        /// </summary>
        /// <returns>Whether downloading is possible or not.</returns>
        private Boolean CanDownload()
        {
            lock (syncRoot)
            {
                // While a download is in progress the whole tick is skipped, so the block counter
                // does not advance.
                if (!isDownloading)
                {
                    // With no URL configured the tick returns early without counting a block.
                    if (String.IsNullOrEmpty(AgentConfiguration.Current.SignatureDownloadUrl))
                    {
                        return false;
                    }

                    // increase the number of elapsed blocks and see if we are due to get again
                    fiveMinuteBlocksElapsed++;

                    // Each hour holds 20 five-minute ticks. For example, an interval of 2 hours
                    // gives 40, so a download happens on the tick where the counter reaches 40,
                    // or at once when a lowered interval is already passed.
                    Int32 blocksToDownload = AgentConfiguration.Current.DownloadIntervalHours * 20;

                    if (fiveMinuteBlocksElapsed >= blocksToDownload || isInitialDownloadSinceServiceStart)
                    {
                        // could have got double flag, so check for that and cancel out
                        // if already downloading
                        if (!isDownloading)
                        {
                            // yes it is! We can download since we are not currently downloading
                            // and the time intervals or the initial download flag are set

                            // set the initial to false so that download on first reads won't happen again
                            if (isInitialDownloadSinceServiceStart)
                            {
                                // The flag is cleared before the recent-download check, so after
                                // this tick only the block count can trigger a download, even when
                                // this tick returns false.
                                isInitialDownloadSinceServiceStart = false;

                                // but only do this if we haven't already done a download according to the hour times. Otherwise this will 
                                // kill the hour by hour download times if the service restarts soon after
                                if (
                                    AgentConfiguration.Current.LastDownloadLocalTime != null &&
                                    DateTime.UtcNow.Subtract(AgentConfiguration.Current.LastDownloadLocalTime.Value).TotalHours <
                                    AgentConfiguration.Current.DownloadIntervalHours)
                                {
                                    // The stored local time is written as UTC, so it compares
                                    // directly with UtcNow. For example, with a 4-hour interval
                                    // and a download 1 hour ago, this tick declines and the next
                                    // download waits until the counter reaches 80 ticks.
                                    return false;
                                }
                            }

                            return true;
                        }
                    }
                }
            }

            // default is to return false - no other conditions meet the download criteria
            return false;
        }

        /// <summary>
        ///     Performs the downloading logic of GETting signatures and inserting them into the database.
        /// </summary>
        private void DownloadSignatures()
        {
            try
            {
                lock (syncRoot)
                {
                    // The flag and the counter reset share one lock, so a tick that overlaps sees
                    // the download as already running. The interval is counted from the start of
                    // this download.
                    isDownloading = true;

                    // start off again from zero
                    fiveMinuteBlocksElapsed = 0;
                }

                // The URL and credentials are read from the configuration on every download, so
                // any change takes effect on the next one.
                var downloader = new SignatureDownloader(AgentConfiguration.Current.SignatureDownloadUrl,
                    AgentConfiguration.Current.Office365EmailAddress, AgentConfiguration.Current.Office365PasswordDecrypted);
                String[] errors = downloader.DownloadSignatures(false);

                // A null result means there are no errors to trace. Each returned message is
                // logged and does not stop the save below.
                if (errors != null)
                {
                    foreach (String error in errors)
                    {
                        Tracing.TraceError(error);
                    }
                }

                lock (syncRoot)
                {
                    // Both times are saved only after DownloadSignatures returns. CanDownload
                    // reads the local time after a restart, so it must be persisted.
                    AgentConfiguration.Current.LastDownloadServerTime = downloader.LastDownloadServerTime;

                    // set the local time to now; we've downloaded at this time
                    AgentConfiguration.Current.LastDownloadLocalTime = DateTime.UtcNow;

                    AgentConfiguration.Current.SaveChanges();
                }
            }
            catch (System.Net.WebException wex)
            {
                // On a web or protocol error the times are not updated, and the previous download
                // time stays in effect.
                Tracing.TraceError("An error occurred while attempting to download signatures. Details: " + wex.Message);
            }
            catch (System.Net.ProtocolViolationException pvex)
            {
                Tracing.TraceError("An error occurred while attempting to download signatures. Details: " + pvex.Message);
            }
            finally
            {
                // The finally block always clears the flag, even when an exception is not caught
                // here, so later ticks are not blocked for good.
                lock (syncRoot)
                {
                    isDownloading = false;
                }
            }
        }

        /// <summary>
        ///     This callback needs to be public as timer requires it that way.
        /// </summary>
        /// <param name="state">Object used to pass data to the timer delegate, e.g. TimerCallback.</param>
        public void TimerCallback(Object state)
        {
            // This runs on a thread-pool thread, and another tick may run at the same time if the
            // download is slow.
            if (CanDownload())
            {
                DownloadSignatures();
            }
        }

        #region Service Actions

        /// <summary>
        /// OnStart only arms the timer and returns at once. The first check runs 30 seconds later
        /// and then every five minutes.
        /// </summary>
        protected override void OnStart(String[] args)
        {
            // This service has a simple therefore no laborious initialise and reduced to simple timer setup call
            // The boot process of host windows OS will certainly timeout if OnStart takes up more than 1 min. Do resource intensive work like SQL connection, access or modification to File system, processor intensive task, and launching other background processes in another thread.

            // The first callback will go off after 30 seconds
            timer.Change(ThirtySecondsMilliseconds, FiveMinutesMilliseconds);
        }

        protected override void OnStop()
        {
            // An infinite due time and period stop further ticks. A callback that is already running
            // finishes its work.
            timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        #endregion

        #region IDisposable

        protected override void Dispose(Boolean disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        /// <summary>
        /// ServiceName must match the name the service is installed under for the Service Control
        /// Manager to start it.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            ServiceName = "SignatureDownloadService";
        }
    }
}
