using Obnevio.StructuredLogger.DataModels;
using System;

namespace Obnevio.StructuredLogger
{
    /// <summary>
    /// A StructuredLogger aims to represent requests at different levels. There are typically 4-5 basic components with any request.
    /// </summary>
    public class StructuredLogging
    {
        /// <summary>
        /// Gets the default logger. Always provides a IStructureLogger so events can
        /// be emitted without a configured logger (the data just goes nowhere).
        /// </summary>
        public static IStructuredLogger DefaultLogger
        {
            get { return defaultLogger; }
            // Assigning null installs a VoidLogger, so DefaultLogger never returns null.
            set { defaultLogger = value ?? new VoidLogger(); }
        }

        static IStructuredLogger defaultLogger = new VoidLogger();

        /// <summary>
        /// Shared by every logger and attached to each Startup event that EmitSystemEvent writes.
        /// </summary>
        public static SystemData SystemData { get; set; } = SystemData.GetDefault();

        /// <summary>
        /// jsut a null version
        /// </summary>
        public sealed class VoidLogger : IStructuredLogger
        {
            /// <summary>
            /// Each read returns a new configuration, so filters or handlers added through it are
            /// not kept.
            /// </summary>
            public StructuredLoggingConfiguration Configuration { get { return new StructuredLoggingConfiguration(); } }

            public void Dispose()
            {
                GC.SuppressFinalize(this);
            }

            public void WriteStructuredEvent(StructuredEvent structuredEvent)
            {

            }
        }

    }    
}
