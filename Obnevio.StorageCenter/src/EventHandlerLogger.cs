using System;

namespace Obnevio.StorageCenter
{
    /// <summary>
    /// A logger that can be used to assimilate to other popular logging library, i.e. Log4Net.
    /// </summary>
    public class EventHandlerLogger : ILoggerContext
    {
        /// <summary>
        /// Triggered when a <see cref="ILoggerContext.Debug(string)"/> occurs.
        /// </summary>
        public event EventHandler<string> OnDebug;

        /// <summary>
        /// Triggered when an <see cref="ILoggerContext.Info(string)"/> occurs.
        /// </summary>
        public event EventHandler<string> OnMessage;

        /// <summary>
        /// Triggered when a <see cref="ILoggerContext.Warn(string)"/> occurs.
        /// </summary>
        public event EventHandler<string> OnErrorMessage;

        /// <summary>
        /// Triggered when a <see cref="ILoggerContext.Warn(Exception)"/> occurs.
        /// </summary>
        public event EventHandler<Exception> OnErrorException;

        /// <summary>
        /// Triggered when a <see cref="ILoggerContext.Warn(Exception, string)"/> occurs.
        /// </summary>
        public event EventHandler<LogPackage> OnErrorMessageWithException;

        /// <summary>
        /// Triggered when a <see cref="ILoggerContext.Error(Exception)"/> occurs.
        /// </summary>
        public event EventHandler<Exception> OnCriticalException;

        /// <summary>
        /// Triggered when a <see cref="ILoggerContext.Error(Exception, string)"/> occurs.
        /// </summary>
        public event EventHandler<LogPackage> OnCriticalMessageWithException;

        /// <summary>
        /// Holds the enum's zero value until SetMinLoglevel is called. A message passes when its
        /// level is at or above this one.
        /// </summary>
        private LogLevel minLogLevel;

        /// <inheritdoc/>
        public void Warn(string message)
        {
            // Warn(string) raises OnErrorMessage, and the Warn exception overloads raise the
            // OnError events.
            if (minLogLevel <= LogLevel.Warn)
            {
                // With no subscribers the null-conditional invoke does nothing, so an unhandled
                // level is silently dropped.
                OnErrorMessage?.Invoke(this, message);
            }
        }
        /// <inheritdoc/>
        public void Debug(string message)
        {
            if (minLogLevel <= LogLevel.Debug)
            {
                OnDebug?.Invoke(this, message);
            }
        }
        /// <inheritdoc/>
        public void Info(string message)
        {
            if (minLogLevel <= LogLevel.Info)
            {
                OnMessage?.Invoke(this, message);
            }
        }

        /// <inheritdoc/>
        public void Warn(Exception ex)
        {
            if (minLogLevel <= LogLevel.Warn)
            {
                this.OnErrorException?.Invoke(this, ex);
            }
        }
        /// <inheritdoc/>
        public void Warn(Exception ex, string message)
        {
            if (minLogLevel <= LogLevel.Warn)
            {
                // Built with the two-argument LogPackage constructor, so the package's LogLevel
                // stays at its default rather than Warn.
                this.OnErrorMessageWithException?.Invoke(this, new LogPackage(message, ex));
            }
        }

        /// <inheritdoc/>
        public void Error(Exception ex)
        {
            // Error overloads raise the OnCritical events.
            if (minLogLevel <= LogLevel.Error)
            {
                this.OnCriticalException?.Invoke(this, ex);
            }
        }

        /// <inheritdoc/>
        public void Error(Exception ex, string message)
        {
            if (minLogLevel <= LogLevel.Error)
            {
                this.OnCriticalMessageWithException?.Invoke(this, new LogPackage(message, ex));
            }
        }

        /// <inheritdoc/>
        public void SetMinLoglevel(LogLevel logLevel)
        {
            // Affects only later calls; messages filtered out earlier are not kept for replay.
            minLogLevel = logLevel;
        }
    }
}
