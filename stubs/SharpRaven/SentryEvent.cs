// Stand-in for SharpRaven's SentryEvent and ErrorLevel (SharpRaven is not served here).
using System;

namespace SharpRaven.Data
{
    public enum ErrorLevel
    {
        Fatal,
        Error,
        Warning,
        Info,
        Debug
    }

    public class SentryEvent
    {
        public SentryEvent(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }

        public ErrorLevel Level { get; set; } = ErrorLevel.Error;
    }
}
