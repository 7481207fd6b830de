using System;
using System.Collections.Generic;
using System.Text;

namespace Obnevio.StorageCenter
{
    /// <summary>
    /// A packaging for logs that are meant to be displayed together.
    /// </summary>
    public class LogPackage : ILogPackage
    {
        /// <summary>
        /// Created only by the parameterless constructor, so the Append methods and Package may
        /// only be used on instances built that way.
        /// </summary>
        private readonly StringBuilder messageBuilder;
        private readonly List<Exception> exceptions;

        /// <inheritdoc/>
        public string Message { get; private set; }
        /// <inheritdoc/>
        public Exception Exception { get; private set; }

        /// <inheritdoc/>
        public LogLevel LogLevel { get; private set; }

        public LogPackage(string message, Exception ex)
        {
            Message = message;
            Exception = ex;
        }
        /// <summary>
        /// Constructs a <see cref="LogPackage"/> instance.
        /// </summary>
        public LogPackage()
        {
            messageBuilder = new StringBuilder();
            exceptions = new List<Exception>();
        }

        /// <summary>
        /// Append the message so that it will display in the same debug/info/warn/error content
        /// </summary>
        public void DebugAppend(string debugMessage)
        {
            // The level only ever rises: appending a debug line after a warning leaves LogLevel at
            // Warn.
            AdjustLogLevel(LogLevel.Debug);
            // Messages are concatenated with no separator, so callers supply their own spacing.
            messageBuilder.Append(debugMessage);
        }

        /// <summary>
        /// Append the message so that it will display in the same debug/info/warn/error content
        /// </summary>
        public void InfoAppend(string message)
        {
            AdjustLogLevel(LogLevel.Info);
            messageBuilder.Append(message);
        }
        /// <summary>
        /// Append the message so that it will display in the same debug/info/warn/error content
        /// </summary>
        public void WarnAppend(string message)
        {
            AdjustLogLevel(LogLevel.Warn);
            messageBuilder.Append(message);
        }
        /// <summary>
        /// Append the exception so it will display together with other content on the same warn level.
        /// </summary>
        public void WarnAppend(Exception ex)
        {
            AdjustLogLevel(LogLevel.Warn);
            exceptions.Add(ex);
        }
        /// <summary>
        /// Append the exception so it will display together with other content on the same warn level.
        /// </summary>
        public void WarnAppend(Exception ex, string message)
        {
            AdjustLogLevel(LogLevel.Warn);
            messageBuilder.Append(message);
            exceptions.Add(ex);
        }
        /// <summary>
        /// Append the exception so it will display together with other content on the same error level.
        /// </summary>
        public void ErrorAppend(Exception ex)
        {
            AdjustLogLevel(LogLevel.Error);
            exceptions.Add(ex);
        }
        /// <summary>
        /// Append the exception so it will display together with other content on the same error level.
        /// </summary>
        public void ErrorAppend(Exception ex, string message)
        {
            AdjustLogLevel(LogLevel.Error);
            messageBuilder.Append(message);
            exceptions.Add(ex);
        }

        /// <summary>
        /// Package the multiple messages / exceptions into one single log for easy display.
        /// </summary>
        public void Package()
        {
            // Message and Exception hold nothing until Package runs, so call it after the last
            // append. Calling it again rebuilds both from everything appended so far.
            Message = messageBuilder.ToString();
            if (exceptions.Count > 0)
            {
                // All collected exceptions become one AggregateException, e.g. two warnings and
                // one error give three inner exceptions.
                Exception = new AggregateException(exceptions);
            }
            else
            {
                // Null when no exception was appended, even if messages were.
                this.Exception = null;
            }
        }

        private void AdjustLogLevel(LogLevel level)
        {
            // Relies on the enum ordering, where a higher value means more severe.
            if (level > LogLevel)
            {
                LogLevel = level;
            }
        }
    }
}
