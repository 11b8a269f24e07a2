/*
 * Sends exceptions to Sentry through a RavenClient that is created once, and only when
 * AppConfiguration supplies a non-empty DSN. Both capture methods recheck the DSN, serialize sends
 * with a lock, and swallow every error, so reporting never throws into the caller's own error
 * handling.
 */
using System;

using SharpRaven;
using SharpRaven.Data;

namespace FenleVik.SignatureAgent.BusinessLogic
{
    [CLSCompliant(false)]
    public static class SentryHelper
    {
        private static readonly object syncRoot = new object();

        /// <summary>
        /// Stays null when the DSN was empty during type initialization.
        /// </summary>
        private static readonly RavenClient ravenClient;

        static SentryHelper()
        {
            if (!string.IsNullOrEmpty(AppConfiguration.DefaultInstance.RavenDsn))
            {
                ravenClient = new RavenClient(AppConfiguration.DefaultInstance.RavenDsn);
            }
        }

        /// <summary>
        /// These attributes keep the debugger from stepping into or breaking inside the capture
        /// methods.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        [System.Diagnostics.DebuggerNonUserCode]
        public static void CaptureHandledException(Exception exception)
        {
            try
            {
                lock (syncRoot)
                {
                    // Rechecks the DSN on every call rather than testing ravenClient. Any failure
                    // while building or sending the event is absorbed by the empty catch.
                    if (!string.IsNullOrEmpty(AppConfiguration.DefaultInstance.RavenDsn))
                    {
                        var sentryEvent = new SentryEvent(exception);
                        // Handled exceptions are sent at Warning level, while
                        // CaptureUnhandledException leaves the event's level unset.
                        sentryEvent.Level = ErrorLevel.Warning;
                        ravenClient.Capture(sentryEvent);
                    }
                }
            }
            catch
            {
                // Swallow any exception
            }
        }

        [System.Diagnostics.DebuggerHidden]
        [System.Diagnostics.DebuggerNonUserCode]
        public static void CaptureUnhandledException(Exception exception)
        {
            // A null exception is skipped here, whereas CaptureHandledException has no such check
            // and relies on its catch-all.
            if (exception != null)
            {
                try
                {
                    lock (syncRoot)
                    {
                        if (!string.IsNullOrEmpty(AppConfiguration.DefaultInstance.RavenDsn))
                        {
                            var sentryEvent = new SentryEvent(exception);
                            ravenClient.Capture(sentryEvent);
                        }
                    }
                }
                catch
                {
                    // Swallow any exception
                }
            }
        }
    }
}
