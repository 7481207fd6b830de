using System;

namespace Obnevio.StorageCenter
{
    /// <summary>
    /// Represents Interface representing log pacakge.
    /// </summary>
    public interface ILogPackage
    {
        /// <summary>
        /// Gets the exception in the log package.
        /// </summary>
        Exception Exception { get; }

        /// <summary>
        /// Gets the log level for the package.
        /// </summary>
        LogLevel LogLevel { get; }

        /// <summary>
        /// Gets the content of the package.
        /// </summary>
        string Message { get; }

        /// <summary>
        /// Appends debug information to the package.
        /// </summary>
        /// <param name="debugMessage">Debug message to append.</param>
        void DebugAppend(string debugMessage);

        /// <summary>
        /// Packages the debug information with exisiting exception if exist and logs it if log level permits.
        /// </summary>
        void Package();

        /// <summary>
        /// Appends warning exception.
        /// </summary>
        /// <param name="ex">Warning exception to append.</param>
        void WarnAppend(Exception ex);

        /// <summary>
        /// Appends warning message and exception.
        /// </summary>
        /// <param name="ex">Warning exception to append.</param>
        /// <param name="message">Warning message to append.</param>
        void WarnAppend(Exception ex, string message);

        /// <summary>
        /// Appends warning message.
        /// </summary>
        /// <param name="message">Warning message to append.</param>
        void WarnAppend(string message);

        /// <summary>
        /// Appends error exception.
        /// </summary>
        /// <param name="ex">Error exception to append.</param>
        void ErrorAppend(Exception ex);

        /// <summary>
        /// Appends error message and exception.
        /// </summary>
        /// <param name="ex">Error exception to append.</param>
        /// <param name="message">Error message to append.</param>
        void ErrorAppend(Exception ex, string message);

        /// <summary>
        /// Appends information message.
        /// </summary>
        /// <param name="message">Information message to append.</param>
        void InfoAppend(string message);
    }
}
