// Stand-in for PostSharp.Patterns.Diagnostics: LoggingServices.DefaultBackend and the Loupe logging backend, writing through the Gibraltar.Agent stand-in (System.Diagnostics.Trace).
using System;

namespace PostSharp.Patterns.Diagnostics
{
    public enum LogLevel { None, Trace, Debug, Info, Warning, Error, Critical }

    public abstract class LoggingBackend
    {
        public LogLevel MinimumLevel { get; set; } = LogLevel.Debug;

        public virtual bool IsEnabled(LogLevel level) => level != LogLevel.None && level >= MinimumLevel;

        public void Write(LogLevel level, string source, string message, Exception exception = null)
        {
            if (IsEnabled(level)) WriteCore(level, source, message, exception);
        }

        protected abstract void WriteCore(LogLevel level, string source, string message, Exception exception);
    }

    public static class LoggingServices
    {
        public static LoggingBackend DefaultBackend { get; set; }
    }
}

namespace PostSharp.Patterns.Diagnostics.Backends.Loupe
{
    using Gibraltar.Agent;

    public class LoupeLoggingBackend : LoggingBackend
    {
        protected override void WriteCore(LogLevel level, string source, string message, Exception exception)
        {
            if (exception != null || level >= LogLevel.Error) Log.Error(exception, source, message, "");
            else if (level == LogLevel.Warning) Log.Warning(source, message, "");
            else if (level == LogLevel.Info) Log.Information(source, message, "");
            else Log.Verbose(source, message, "");
        }
    }
}
