namespace Obnevio.StructuredLogger.Filters
{
    /// <summary>
    /// Interface for a log filter that is used to filter a <see cref="StructuredEvent"/>
    /// </summary>
    public interface ILogFilter
    {
        /// <summary>
        /// Filters the specified <paramref name="structuredEvent"/>
        /// </summary>
        /// <param name="structuredEvent">The event that gets filtered</param>
        /// <returns></returns>
        bool FilterEvent(StructuredEvent structuredEvent);
    }
}
