namespace Obnevio.StructuredLogger
{
    /// <summary>
    /// Extensions to core structured logger methods
    /// </summary>
    public static class StructuredLoggerExtensions
    {
        /// <summary>
        /// Force the logger to be configured. Depending on core options, serviceName
        /// and serviceVersion changes may not be tracked immediately otherwise
        /// </summary>
        /// <param name="logger"></param>
        /// <returns></returns>
        public static IStructuredLogger Initialize(this IStructuredLogger logger)
        {
            // Init runs only once per configuration, so calling Initialize again only returns the
            // logger.
            logger.Configuration.Init();
            return logger;
        }
    }
}
