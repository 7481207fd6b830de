using System;

namespace Obnevio.StructuredLogger
{
    /// <summary>
    /// Interface for Structured Logger
    /// </summary>
    public interface IStructuredLogger : IDisposable
    {
        
        /// <summary>
        /// Structured Logger configurations
        /// </summary>
        public StructuredLoggingConfiguration Configuration { get; }
        /// <summary>
        /// Writes the specified structured event to the log
        /// </summary>
        /// <param name="structuredEvent">The specified structured event to write to log</param>
        void WriteStructuredEvent(StructuredEvent structuredEvent);
    }
}
