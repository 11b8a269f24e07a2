namespace FenleVik.SignatureAgent.BusinessLogic
{
    using System;
    using System.Diagnostics;
    using System.Security;
    using System.Threading;

    /// <summary>
    /// Provides all logging related tasks for the application.
    /// </summary>
    public static class Tracing
    {
        /// <summary>
        /// The trace switch name to be used in the config file.
        /// </summary>
        private const string SignatureAgentTraceSwitchName = "SignatureAgentTraceSwitch";

        /// <summary>
        /// The event log name to use for Windows Event Log writes in the config file.
        /// </summary>
        private const string EventLogSource = "FenleVik Signature Agent";

        /// <summary>
        /// Used for thread synchronization.
        /// </summary>
        [NonSerialized]
        private static readonly object syncRoot = new object();

        /// <summary>
        /// The trace switch.
        /// </summary>
        private static TraceSwitch traceSwitch;

        /// <summary>
        /// The event log trace listener.
        /// </summary>
        private static EventLogTraceListener eventLogTraceListener;

        /// <summary>
        /// Gets the trace switch.
        /// </summary>
        /// <value>The trace switch.</value>
        private static TraceSwitch TraceSwitch
        {
            get
            {
                if (traceSwitch == null)
                {
                    lock (syncRoot)
                    {
						if (traceSwitch == null)
						{
							object switchSection = AppConfiguration.Configuration.Sections.Get("system.diagnostics");

							object switchCollection = switchSection.GetType().GetProperty("Switches").GetValue(switchSection, null);

							object configSwitchValue = typeof(System.Configuration.ConfigurationElementCollection)
								.GetMethod("BaseGet", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new[] { typeof(object) }, null)
								.Invoke(switchCollection, new object[] { Tracing.SignatureAgentTraceSwitchName }) as System.Configuration.ConfigurationElement;

							string configSwitchElementValue = null;
							if (configSwitchValue != null)
							{
								configSwitchElementValue = configSwitchValue.GetType().GetProperty("Value", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance).GetValue(configSwitchValue, null) as string;
							}

                            TraceSwitch newTraceSwitch;
							if (configSwitchElementValue != null)
							{
								newTraceSwitch = new TraceSwitch(Tracing.SignatureAgentTraceSwitchName, "FenleVik Signature Agent Trace Switch", configSwitchElementValue);
							}
							else
							{
								newTraceSwitch = new TraceSwitch(Tracing.SignatureAgentTraceSwitchName, "FenleVik Signature Agent Trace Switch");
							}

							Thread.MemoryBarrier();

                            traceSwitch = newTraceSwitch;
						}
                    }
                }

                return traceSwitch;
            }
        }

        /// <summary>
        /// Gets the event log trace listener.
        /// </summary>
        /// <value>The event log trace listener.</value>
        private static EventLogTraceListener EventLogTraceListener
        {
            get
            {
                if (eventLogTraceListener == null)
                {
                    eventLogTraceListener = new EventLogTraceListener(Tracing.EventLogSource);
                }

                return eventLogTraceListener;
            }
        }

        /// <summary>
        /// Ensures the event log trace listener is installed.
        /// </summary>
        private static void EnsureEventLogTraceListenerInstalled()
        {
            lock (syncRoot)
            {
				if (TraceSwitch.TraceError && !Trace.Listeners.Contains(EventLogTraceListener))
				{
					try
					{
						// Added sanity check for appropriately created event source - must be created for the service by the installer/service running under admin privileges
						if (EventLog.SourceExists(Tracing.EventLogSource))
						{
							Trace.Listeners.Add(EventLogTraceListener);
						}
					}
					catch (SecurityException exception)
					{
						SentryHelper.CaptureHandledException(exception);
					}
				}
            }
        }

        /// <summary>
        /// Writes an <see cref="TraceEventType.Information"/> message to the log.
        /// </summary>
        /// <param name="message">The message.</param>
        public static void TraceInformation(string message, params object[] arguments)
        {
            if (arguments == null || arguments.Length == 0)
            {
                if (TraceSwitch.TraceInfo)
                {
                    EnsureEventLogTraceListenerInstalled();
                    Trace.TraceInformation(message);
                    Trace.Flush();
                }
            }
            else if (TraceSwitch.TraceInfo)
            {
                EnsureEventLogTraceListenerInstalled();
                Trace.TraceInformation(message, arguments);
                Trace.Flush();
            }
        }

        /// <summary>
        /// Writes an <see cref="TraceEventType.Error"/> message to the log.
        /// </summary>
        /// <param name="message">The message.</param>
        public static void TraceError(string message, params object[] arguments)
        {
            if (TraceSwitch.TraceError)
            {
                EnsureEventLogTraceListenerInstalled();
                Trace.TraceError(message, arguments);
                Trace.Flush();
            }
        }

        /// <summary>
        /// Writes an <see cref="TraceEventType.Warning"/> message to the log.
        /// </summary>
        /// <param name="message">The message.</param>
        public static void TraceWarning(string message, params object[] arguments)
        {
            if (TraceSwitch.TraceWarning)
            {
                EnsureEventLogTraceListenerInstalled();
                Trace.TraceWarning(message, arguments);
                Trace.Flush();
            }
        }
    }
}
