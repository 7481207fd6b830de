using System.Net.Http;
using System.Threading.Tasks;

namespace Obnevio.StructuredLogger.Http
{
    /// <summary>
    /// Wrapper for http client that automatically creates a http wrapper for each request
    /// </summary>
    public class HttpClientWithStructuredLogger : HttpClient, IHttpClientWithStructuredLogger
    {
        /// <summary>
        /// Holds a single event shared by every request sent through this client, so concurrent
        /// requests can read or clear one another's parent.
        /// </summary>
        StructuredEvent parentEvent;

        /// <summary>
        /// Default constructor
        /// </summary>
        public HttpClientWithStructuredLogger() : this(new HttpClientHandlerWithStructuredLogger())
        {
        }

        /// <summary>
        /// Additional options for <see cref="HttpClientWithStructuredLogger"/>
        /// </summary>
        public HttpClientWithStructuredLoggerOptions Options { get; set; } = new HttpClientWithStructuredLoggerOptions();

        /// <summary>
        /// A handler with a callback to this client
        /// </summary>
        /// <param name="handler">the handler for the client</param>
        public HttpClientWithStructuredLogger(HttpClientHandlerWithStructuredLogger handler) : base(handler)
        {
            // The handler reads the parent event back through this link; without it, SendAsync
            // would dereference a null Client.
            handler.Client = this;
        }

        /// <summary>
        /// A handler with a callback to this client, specifies whether or not the underlying
        /// handler should be disposed of
        /// </summary>
        /// <param name="handler">the handler for the client</param>
        /// <param name="disposeHandler">whether or not the handler should be disposed of</param>
        public HttpClientWithStructuredLogger(HttpClientHandlerWithStructuredLogger handler, bool disposeHandler) : base(handler, disposeHandler)
        {
            handler.Client = this;
        }

        /// <inheritdoc/>
        public StructuredEvent CurrentParentEvent
        {
            get { return parentEvent; }
        }

        /// <inheritdoc/>
        public void ClearParentEvent()
        {
            parentEvent = null;
        }

        /// <inheritdoc/>
        public void PushParentEvent(StructuredEvent structuredEvent)
        {
            parentEvent = structuredEvent;
        }

        /// <summary>
        /// Returns the current parent and, when AutoPop is set, clears it, so only the next request
        /// gets the headers.
        /// </summary>
        private StructuredEvent GetEvent()
        {
            var parent = parentEvent;
            if (Options.AutoPop)
            {
                parentEvent = null;
            }
            return parent;
        }

        /// <summary>
        /// An HttpClientHandler that takes the parent <see cref="StructuredEvent"/> stored
        /// in a parent <see cref="HttpClientWithStructuredLogger"/>, sets its
        /// request headers and wraps the request, emitting its end event with the response.
        /// </summary>
        public class HttpClientHandlerWithStructuredLogger : HttpClientHandler
        {
            /// <summary>
            /// A callback to the client
            /// </summary>
            public HttpClientWithStructuredLogger Client { get; set; }

            /// <inheritdoc/>
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, System.Threading.CancellationToken cancellationToken)
            {
                // Runs on every send; with AutoPop the parent is consumed here even if the request
                // later fails. The wrapper sets the parent's headers (none without a parent) and
                // emits its end event on disposal, also when the send throws.
                StructuredEvent parentEvent = Client.GetEvent();
                using (StructuredLoggingCallWrapper wrapper = request.WrapHttpRequest(parentEvent, Client.BaseAddress))
                {
                    HttpResponseMessage response = await base.SendAsync(request, cancellationToken);
                    wrapper.EndEvent.SetResponseHeaders(response);
                    return response;
                }
            }
        }
    }

    /// <summary>
    /// Additional options for <see cref="HttpClientWithStructuredLogger"/>
    /// </summary>
    public class HttpClientWithStructuredLoggerOptions
    {
        /// <summary>
        /// If set to true, after calling SendAsync the client will automatically pop
        /// off the parent event
        /// </summary>
        public bool AutoPop { get; set; } = true;
    }
}
