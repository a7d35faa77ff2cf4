// Stand-in for PostSharp.Patterns.Diagnostics: LoggingServices.DefaultBackend and the Loupe logging backend that the site sets at start (nothing here writes through a backend).
namespace PostSharp.Patterns.Diagnostics
{
    public abstract class LoggingBackend { }

    public static class LoggingServices
    {
        public static LoggingBackend DefaultBackend { get; set; }
    }
}

namespace PostSharp.Patterns.Diagnostics.Backends.Loupe
{
    public class LoupeLoggingBackend : LoggingBackend { }
}
