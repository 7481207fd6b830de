namespace Obnevio.StructuredLogger.Http
{
    /// <summary>
    /// Interface for an Http Client that has a stuctured logger
    /// </summary>
    public interface IHttpClientWithStructuredLogger
    {
        /// <summary>
        /// The options to configure the structured logger HttpClient
        /// </summary>
        HttpClientWithStructuredLoggerOptions Options { get; set; }
        /// <summary>
        /// Sets the parent structured event that will be set in the header if the parent id is not already set
        /// </summary>
        /// <param name="structuredEvent"></param>
        void PushParentEvent(StructuredEvent structuredEvent);

        /// <summary>
        /// Clears the parent structured event that will be set in the header
        /// </summary>
        void ClearParentEvent();
    }
}
