namespace Obnevio.StorageCenter
{
    /// <summary>
    /// Represents Interface for logger.
    /// </summary>
    public interface ILoggerContext
    {
        /// <summary>
        /// Sets the minimum log level to write to log.
        /// </summary>
        /// <param name="logLevel">The minimum log level.</param>
        void SetMinLoglevel(LogLevel logLevel);

        /// <summary>
        /// Logs debug message.
        /// </summary>
        /// <param name="message">Message to log.</param>
        void Debug(string message);

        /// <summary>
        /// Logs information message.
        /// </summary>
        /// <param name="message">Message to log.</param>
        void Info(string message);

        /// <summary>
        /// Logs warning message.
        /// </summary>
        /// <param name="message">Message to log.</param>
        void Warn(string message);

        /// <summary>
        /// Logs warning exception.
        /// </summary>
        /// <param name="ex">Exception to log.</param>
        void Warn(System.Exception ex);

        /// <summary>
        /// Logs warning message and exception.
        /// </summary>
        /// <param name="ex">Exception to log.</param>
        /// <param name="message">Message to log.</param>
        void Warn(System.Exception ex, string message);

        /// <summary>
        /// Logs error exception.
        /// </summary>
        /// <param name="ex">Exception to log.</param>
        void Error(System.Exception ex);

        /// <summary>
        /// Logs error message and exception.
        /// </summary>
        /// <param name="ex">Exception to log.</param>
        /// <param name="message">Message to log.</param>
        void Error(System.Exception ex, string message);
    }
}
