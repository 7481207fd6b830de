/*
 * Collects a session's log output into a StringBuilder and exception list supplied by the caller
 * instead of emitting it, so whoever owns those collections reads the aggregated log afterwards.
 * Each method first compares its level against the minimum, then appends trimmed text, the
 * exception or both, and then raises highestLogLevel if this level is more severe. The builder and
 * list are held by reference, so the caller and any other context given the same collections write
 * into one shared log.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Obnevio.StorageCenter
{
    /// <summary>
    /// A custom logger creator for each session to aggregate logs, and retain log level instance across different sessions.
    /// </summary>
    public class PassThroughLoggerContext : ILoggerContext
    {
        /// <summary>
        /// Owned by the caller; this class only appends lines to it.
        /// </summary>
        private readonly StringBuilder stringBuilder;
        /// <summary>
        /// Owned by the caller; this class only adds to it.
        /// </summary>
        private readonly List<Exception> exceptions;
        /// <summary>
        /// Copied from the constructor's ref argument, so later changes to the caller's variable
        /// have no effect; only SetMinLoglevel changes it afterwards.
        /// </summary>
        private LogLevel minlogLevel;
        /// <summary>
        /// Most severe level written so far; it starts at the enum default and is only ever raised,
        /// by AdjustLogLevel.
        /// </summary>
        private LogLevel highestLogLevel;


        /// <inheritdoc />
        public void SetMinLoglevel(LogLevel logLevel)
        {
            minlogLevel = logLevel;
        }

        /// <summary>
        /// Constructs a <see cref="PassThroughLoggerContext"/> instance.
        /// </summary>
        public PassThroughLoggerContext(StringBuilder stringBuilder, List<Exception> exceptions, ref LogLevel logLevel)
        {
            this.stringBuilder = stringBuilder;
            this.exceptions = exceptions;
            this.minlogLevel = logLevel;
        }
        /// <inheritdoc />
        public void Debug(string message)
        {
            // A call passes when the configured minimum is at or below its own level; filtered
            // calls change nothing, not even highestLogLevel.
            if (minlogLevel <= LogLevel.Debug)
            {
                // Trimming before AppendLine gives each accepted entry exactly one trailing line
                // break in the shared builder.
                message = message.Trim();
                stringBuilder.AppendLine(message);
                AdjustLogLevel(LogLevel.Debug);
            }
        }

        /// <inheritdoc />
        public void Error(Exception ex)
        {
            if (minlogLevel <= LogLevel.Error)
            {
                // No text line is written here; only the exception is added to the list.
                exceptions.Add(ex);
                AdjustLogLevel(LogLevel.Error);
            }
        }

        /// <inheritdoc />
        public void Error(Exception ex, string message)
        {
            if (minlogLevel <= LogLevel.Error)
            {
                message = message.Trim();
                // The exception and the message go into separate collections, and nothing links
                // the two afterwards.
                exceptions.Add(ex);
                stringBuilder.AppendLine(message);
                AdjustLogLevel(LogLevel.Error);
            }
        }

        /// <inheritdoc />
        public void Info(string message)
        {
            if (minlogLevel <= LogLevel.Info)
            {
                message = message.Trim();
                stringBuilder.AppendLine(message);
                AdjustLogLevel(LogLevel.Info);
            }
        }

        /// <inheritdoc />
        public void Warn(string message)
        {
            if (minlogLevel <= LogLevel.Warn)
            {
                message = message.Trim();
                stringBuilder.AppendLine(message);
                AdjustLogLevel(LogLevel.Warn);
            }
        }

        /// <inheritdoc />
        public void Warn(Exception ex)
        {
            if (minlogLevel <= LogLevel.Warn)
            {
                exceptions.Add(ex);
                AdjustLogLevel(LogLevel.Warn);
            }
        }

        /// <inheritdoc />
        public void Warn(Exception ex, string message)
        {
            if (minlogLevel <= LogLevel.Warn)
            {
                message = message.Trim();
                exceptions.Add(ex);
                stringBuilder.AppendLine(message);
                AdjustLogLevel(LogLevel.Warn);
            }
        }

        private void AdjustLogLevel(LogLevel level)
        {
            // The strict comparison leaves the level unchanged for an equal or lower one, so it
            // never decreases.
            if (level > this.highestLogLevel)
            {
                highestLogLevel = level;
            }
        }
    }
}
