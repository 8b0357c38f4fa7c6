using System;

namespace Valvavan.SDK.Communication.Logging
{
    /// <summary>
    /// Writes to an <see cref="ILog"/> under one source name.
    /// </summary>
    public class Logger
    {
        readonly string _source;

        public ILog Log { get; }

        public Logger(string source, ILog log)
        {
            _source = source;
            Log = log;
        }

        public void WriteLine(string message, LogErrorSeverity severity = LogErrorSeverity.Information, string stackTrace = null)
        {
            Log?.WriteLine(_source, message, severity, stackTrace);
        }

        public void WriteLine(Exception ex, LogErrorSeverity severity = LogErrorSeverity.Error)
        {
            Log?.WriteLine(_source, ex, severity);
        }

        public void WriteLine(string message, Exception ex, LogErrorSeverity severity = LogErrorSeverity.Error)
        {
            Log?.WriteLine(_source, message, ex, severity);
        }
    }
}
