using Obnevio.StructuredLogger.DataModels;
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;

namespace Obnevio.StructuredLogger
{
    /// <summary>
    /// Extensions for <see cref="StructuredEvent"/>
    /// </summary>
    public static class StructuredLoggingHttpRequestMessageExtensions
    {
        /// <summary>
        /// Fluent extension that wraps an outgoing http request message
        /// </summary>
        /// <param name="requestMessage">
        /// The raw request message to wrap
        /// </param>
        /// <param name="parentEvent">
        /// The parent Event
        /// </param>
        /// <param name="baseUri">
        /// If the request message uses relative path names, the <paramref name="baseUri"/>
        /// needs to be specified so the wrapping logger can reflect the entire Uri in its event.
        /// </param>
        /// <returns>
        /// A resulting <see cref="StructuredLoggingCallWrapper"/> to wrap the actual http call
        /// </returns>
        public static StructuredLoggingCallWrapper WrapHttpRequest(this HttpRequestMessage requestMessage, StructuredEvent parentEvent, Uri baseUri = null)
        {
            // The event is built from RequestUri as it stands, so a relative path only resolves to
            // a full Uri through the base Uri attached below.
            StructuredEvent ev = requestMessage.BeginHttpEvent(
                requestMessage.RequestUri,
                requestMessage.Method.ToString());
            // Headers come from the parent event, not the new one, so the downstream service sees
            // the caller's operation id, start time and customer data.
            requestMessage.SetRequestHeaders(parentEvent);
            ev.WithParentEvent(parentEvent);
            ev.WithBaseUri(baseUri);

            // ContentLength is null when the size is not known up front, as with chunked content;
            // the request size is then left unset rather than recorded as zero.
            if (requestMessage.Content?.Headers.ContentLength != null)
            {
                ev.Diagnostics = new DiagnosticsData() { RequestSize = requestMessage.Content.Headers.ContentLength };
            }

            var endEvent = ev.ConvertToHttpResponse();

            return new StructuredLoggingCallWrapper(ev, endEvent);
        }

        /// <summary>
        /// Sets the response for a given <see cref="StructuredEvent"/>
        /// based on a given <see cref="HttpResponseMessage"/>
        /// </summary>
        /// <param name="structuredEvent">
        /// object to set
        /// </param>
        /// <param name="responseMessage">
        /// where to take response data from
        /// </param>
        /// <returns>
        /// the <see cref="StructuredEvent"/> that this extension method acts on.
        /// </returns>
        public static StructuredEvent SetResponseHeaders(this StructuredEvent structuredEvent, HttpResponseMessage responseMessage)
        {
            structuredEvent.WithResponse(responseMessage.StatusCode);
            // A length of zero or an unknown length leaves the response size unset.
            if (responseMessage.Content?.Headers.ContentLength > 0)
            {
                structuredEvent.SetResponseSize(responseMessage.Content.Headers.ContentLength.Value);
            }
            return structuredEvent;
        }

        /// <summary>
        /// Sets the appropriate request headers on an outgoing request based on a given
        /// <see cref="StructuredEvent"/>
        /// </summary>
        /// <param name="outgoingRequest">
        /// The http request
        /// </param>
        /// <param name="parentEvent">
        /// The <see cref="StructuredEvent"/> with the data to put on the request headers
        /// </param>
        /// <returns>
        /// The resulting <see cref="HttpRequestMessage"/>
        /// </returns>
        public static HttpRequestMessage SetRequestHeaders(
            this HttpRequestMessage outgoingRequest,
            StructuredEvent parentEvent)
        {
            // Without a parent event nothing is added, and the request goes out unchanged.
            if (parentEvent != null)
            {
                // Each setter calls Headers.Add, so calling this twice on the same request appends
                // a second value to each header instead of replacing the first.
                return outgoingRequest
                    .SetRequestOperationIdHeader(parentEvent)
                    .SetRequestOperationType(parentEvent)
                    .SetRequestOperationStartTime(parentEvent)
                    .SetCustomerHeaders(parentEvent);
            }
            return outgoingRequest;
        }

        /// <summary>
        /// Sets the customer related request headers on an outgoing request based on a given event.
        /// </summary>
        /// <param name="outgoingRequest">The http request</param>
        /// <param name="parentEvent">The event with the data to put on the request headers</param>
        /// <returns>The resulting <see cref="HttpRequestMessage"/></returns>
        public static HttpRequestMessage SetCustomerHeaders(
            this HttpRequestMessage outgoingRequest,
            StructuredEvent parentEvent)
        {
            // Only non-empty values become headers, so a downstream parser never receives an empty
            // customer field.
            if (parentEvent.Customer != null)
            {
                var customerData = parentEvent.Customer;
                if (!string.IsNullOrEmpty(customerData.CustomerId))
                {
                    outgoingRequest.Headers.Add(CustomerData.CustomerIdHeader, customerData.CustomerId);
                }

                if (!string.IsNullOrEmpty(customerData.TenantId))
                {
                    outgoingRequest.Headers.Add(CustomerData.TenantIdHeader, customerData.TenantId);
                }

                // The raw session key is sent to the next service; only the logged SessionKey is
                // hashed.
                if (!string.IsNullOrEmpty(customerData.SessionKeyActual))
                {
                    outgoingRequest.Headers.Add(CustomerData.SessionKeyHeader, customerData.SessionKeyActual);
                }

                if (!string.IsNullOrEmpty(customerData.GlobalUserId))
                {
                    outgoingRequest.Headers.Add(CustomerData.GlobalUserIdHeader, customerData.GlobalUserId);
                }

                if (!string.IsNullOrEmpty(customerData.UserId))
                {
                    outgoingRequest.Headers.Add(CustomerData.UserIdHeader, customerData.UserId);
                }
            }

            return outgoingRequest;
        }

        /// <summary>
        /// Sets the request operation Id header on a request. 
        /// </summary>
        /// <param name="outgoingRequest">the request to build</param>
        /// <param name="parentEvent">the parent event from which to get the operation id</param>
        /// <param name="headerName">the http header name, defaults to X-OperationID</param>
        /// <returns>a request with the headers modified</returns>
        public static HttpRequestMessage SetRequestOperationIdHeader(
            this HttpRequestMessage outgoingRequest,
            StructuredEvent parentEvent,
            string headerName = OperationData.NginxOperationId)
        {
            // Format is "id;rootId", for example "evt7;root1", which matches what
            // ParseAndAnnotateOperationIdData splits on ';'. With no operation only the event id
            // is sent, and the receiver then uses it as both parent and root.
            string value = parentEvent.Operation != null ?
                $"{parentEvent.Id};{parentEvent.Operation.RootId}" : parentEvent.Id;

            outgoingRequest.Headers.Add(headerName, value);
            return outgoingRequest;
        }

        /// <summary>
        /// Sets the request operation type header on a request. If not operation type 
        /// found on the parent event, will not set the header.
        /// </summary>
        /// <param name="outgoingRequest">the request to build</param>
        /// <param name="parentEvent">the parent event from which to get the operation id</param>
        /// <param name="headerName">the http header name, defaults to X-Operation-Type</param>
        /// <returns>a request with the headers modified</returns>
        public static HttpRequestMessage SetRequestOperationType(
            this HttpRequestMessage outgoingRequest,
            StructuredEvent parentEvent,
            string headerName = OperationData.OperationTypeHeader)
        {
            if (!string.IsNullOrEmpty(parentEvent.Operation?.OperationType))
            {
                outgoingRequest.Headers.Add(headerName, parentEvent.Operation?.OperationType);
            }

            return outgoingRequest;
        }

        /// <summary>
        /// Sets the request operation start time on a request, and, if it exists, the 
        /// request operation timeout. If no ongoing operation, uses last event logged time
        /// instead.
        /// </summary>
        /// <param name="outgoingRequest">the request to build</param>
        /// <param name="parentEvent">the parent event from which to get the operation id</param>
        /// <param name="headerName">the http header name, defaults to X-Start-Time</param>
        /// <returns>a request with the headers modified</returns>
        public static HttpRequestMessage SetRequestOperationStartTime(
            this HttpRequestMessage outgoingRequest,
            StructuredEvent parentEvent,
            string headerName = OperationData.StartTimeHeader)
        {
            // Format is the round-trip "o" start time, followed by ";" and the timeout in
            // milliseconds when a timeout is set, for example "...Z;30000". Without an operation
            // the parent's own timestamp stands in as the start.
            string value = parentEvent.Operation != null ?
                 (parentEvent.Operation.TimeOut == null ?
                 parentEvent.Operation.StartTime.ToString("o") :
                 $"{parentEvent.Operation.StartTime.ToString("o")};{parentEvent.Operation.TimeOut.Value.TotalMilliseconds.ToString(CultureInfo.InvariantCulture)}") :
                parentEvent.Timestamp.ToString("o");


            outgoingRequest.Headers.Add(headerName, value);
            return outgoingRequest;
        }
    }
}
