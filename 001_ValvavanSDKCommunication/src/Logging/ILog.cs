/*
 * Logging sink. WriteLine and WriteDebugLine each take a source name and a message, an exception
 * or both, plus a severity, and Shutdown ends the log.
 */
using System;

namespace Valvavan.SDK.Communication.Logging
{
    public interface ILog
    {
        void WriteLine(string source, string message, LogErrorSeverity severity = LogErrorSeverity.Information, string stackTrace = null);
        void WriteLine(string source, Exception ex, LogErrorSeverity severity = LogErrorSeverity.Error);
        void WriteLine(string source, string message, Exception ex, LogErrorSeverity severity = LogErrorSeverity.Error);
        /// <summary>
        /// WriteDebugLine defaults to Debug, except the message-plus-exception overload, which
        /// defaults to Error like the exception forms of WriteLine.
        /// </summary>
        void WriteDebugLine(string source, string message, LogErrorSeverity severity = LogErrorSeverity.Debug);
        void WriteDebugLine(string source, Exception ex, LogErrorSeverity severity = LogErrorSeverity.Debug);
        void WriteDebugLine(string source, string message, Exception ex, LogErrorSeverity severity = LogErrorSeverity.Error);
        void Shutdown();
    }

    /// <summary>
    /// Lower numbers are more severe, from Fatal at 0 to Debug at 4.
    /// </summary>
    public enum LogErrorSeverity
    {
        Fatal = 0,
        Error = 1,
        Warning = 2,
        Information = 3,
        Debug = 4
    }
}
