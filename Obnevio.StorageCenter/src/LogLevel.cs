namespace Obnevio.StorageCenter
{
    /// <summary>
    /// Represents levels for logging.
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// Enables debug logging.
        /// </summary>
        Debug,

        /// <summary>
        /// Enables information logging.
        /// </summary>
        Info,

        /// <summary>
        /// Enables warning logging.
        /// </summary>
        Warn,

        /// <summary>
        /// Enables error logging.
        /// </summary>
        Error
    }
}
