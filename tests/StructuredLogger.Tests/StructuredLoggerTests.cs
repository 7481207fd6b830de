/*
 * Checks a structured logging library. Events are begun through extension methods, filled from
 * values or HTTP headers, and emitted to a logger. ListLogger stands in for a real sink: it runs
 * before-emit callbacks, then filters, keeps the event and fires EventWritten. The test class
 * constructor installs a fresh ListLogger as StructuredLogging.DefaultLogger and Dispose resets it
 * to null. Test parallelization is off because that default logger is shared static state. HTTP
 * tests cover header writing and reading, a call wrapper, and an HttpClient subclass run against a
 * local HttpListener.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Obnevio.StructuredLogger;
using Obnevio.StructuredLogger.DataModels;
using Obnevio.StructuredLogger.Http;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The caller's logger: runs the event's before-emit callbacks, then the configured filters,
/// keeps the event and reports it as written.
/// </summary>
public sealed class ListLogger : IStructuredLogger
{
    public StructuredLoggingConfiguration Configuration { get; } = new StructuredLoggingConfiguration();
    public List<StructuredEvent> Events { get; } = new List<StructuredEvent>();

    public void WriteStructuredEvent(StructuredEvent structuredEvent)
    {
        // Callbacks run before filters, so filters see any changes the callbacks made; only after
        // both is the event stored and EventWritten fired.
        structuredEvent.NonEventData.BeforeEmitCallbacks.ForEach(c => c(this, structuredEvent));
        Configuration.LogFilters.ForEach(f => f.FilterEvent(structuredEvent));
        // The lock keeps the list consistent if events are written from several threads.
        lock (Events) Events.Add(structuredEvent);
        Configuration.FireEvent(structuredEvent, this);
    }

    public void Dispose() { }
}

public class StructuredLoggerTests : IDisposable
{
    readonly ListLogger logger = new ListLogger();

    /// <summary>
    /// Each test gets its own empty ListLogger as the default, so events from earlier tests never
    /// show up.
    /// </summary>
    public StructuredLoggerTests() => StructuredLogging.DefaultLogger = logger;

    public void Dispose() => StructuredLogging.DefaultLogger = null;

    [Fact]
    public void BeginAndEmitGoToTheDefaultLogger()
    {
        StructuredEvent ev = this.BeginEvent("RetrieveEntry", StructuredEventLevel.Debug).WithMessage("Retrieving entry").WithCaller();
        // The default logger is swapped before emitting, yet the event lands in the original
        // logger, because the logger was chosen when the event was begun.
        StructuredLogging.DefaultLogger = new ListLogger();
        ev.EmitEvent();

        StructuredEvent written = Assert.Single(logger.Events);
        Assert.Equal(("RetrieveEntry", "Retrieving entry", StructuredEventLevel.Debug), (written.EventName, written.Message, written.Level));
        // WithCaller records the calling type's assembly-qualified name.
        Assert.Equal(GetType().AssemblyQualifiedName, written.Caller.Type);
        // JSON serialization writes the event name under the snake_case key event_name.
        Assert.Contains("\"event_name\":\"RetrieveEntry\"", Newtonsoft.Json.JsonConvert.SerializeObject(written));

        StructuredLogging.DefaultLogger = null;
        // Setting the default to null yields a VoidLogger rather than a null logger.
        Assert.IsType<StructuredLogging.VoidLogger>(StructuredLogging.DefaultLogger);
    }

    [Fact]
    public void InitializeEmitsOneStartupEventWithSystemData()
    {
        logger.Configuration.IncludeSystemLogFilter = true;
        // Initialize is called twice but only one Startup event results; with the system filter
        // on, every event shares the single SystemData object.
        logger.Initialize().Initialize();
        this.BeginEvent("after").EmitEvent();

        Assert.Equal(new[] { "Startup", "after" }, logger.Events.Select(e => e.EventName));
        Assert.All(logger.Events, e => Assert.Same(StructuredLogging.SystemData, e.System));
    }

    [Fact]
    public void FiltersGiveIdsAndKeepTheNewestCorrelations()
    {
        var written = new List<StructuredEvent>();
        logger.Configuration.EventWritten += (s, e) => written.Add(e.Event);
        // With this set, an event that carries a forwarded-for header counts as originating.
        logger.MarkAllForwardedRequestsAsOriginating();

        StructuredEvent first = this.BeginEvent("a")
            .WithCorrelationIdHeader(Enumerable.Range(1, 7).Select(i => $"c{i};type;src").ToArray())
            .WithForwardForHeader("127.0.0.1")
            .BeforeEmit((l, e) => { e.Message = "polished"; return true; })
            .EmitEvent();
        // Seven resources are added after the first emit, so the filters see them when the event
        // is emitted again.
        for (int i = 0; i < 7; i++) first.AddResource("r" + i, "doc");
        StructuredEvent second = this.BeginEvent("b").With(e => e.Id = "mine").EmitEvent();
        first.EmitEvent();

        // The event with no id of its own gets a generated id, checked here only by a pattern.
        Assert.Matches(@"^\d{4}-.*Z_1$", logger.Events[0].Id);
        // LocalEventOrder counts emits: second is the 2nd, and first's re-emit is the 3rd.
        Assert.Equal(("mine", 2L), (second.Id, second.LocalEventOrder));
        Assert.Equal(3L, first.LocalEventOrder);
        // Of seven correlations only the newest five remain, c3 to c7, and resources are trimmed
        // the same way to r2 to r6.
        Assert.Equal(new[] { "c3", "c4", "c5", "c6", "c7" }, first.Correlations.Select(c => c.Id));
        // Each correlation header splits on ';' into id, type and source.
        Assert.Equal(("type", "src"), (first.Correlations[0].Type, first.Correlations[0].Source));
        Assert.Equal(new[] { "r2", "r3", "r4", "r5", "r6" }, first.Resources.Select(r => r.ResourceId));
        Assert.True(first.Originating);
        Assert.False(second.Originating);
        // The BeforeEmit callback rewrote the message.
        Assert.Equal("polished", first.Message);
        // EventWritten fired once for each write, in the same order as the stored events.
        Assert.Equal(logger.Events, written);
    }

    /// <summary>
    /// A parent event with operation and customer data, used as the source of outgoing headers.
    /// </summary>
    static StructuredEvent Parent() => new StructuredEvent
    {
        Id = "evt7",
        Operation = new OperationData { RootId = "root1", OperationType = "copy", IsUserWaiting = true, StartTime = new DateTime(2024, 5, 1, 8, 0, 0, DateTimeKind.Utc), TimeOut = TimeSpan.FromSeconds(30) },
        Customer = new CustomerData { CustomerId = "cust", TenantId = "ten", UserId = "u1", GlobalUserId = "g1", SessionKeyActual = "secret" },
    };

    [Fact]
    public void HeadersWrittenToARequestAreReadBackIntoAnEvent()
    {
        StructuredEvent parent = Parent();
        // SetRequestHeaders writes the parent's data to the request, and H reads back the single
        // value of one header.
        var request = new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1/x").SetRequestHeaders(parent);
        string H(string name) => request.Headers.GetValues(name).Single();

        StructuredEvent received = this.BeginEvent("request")
            .WithOperationIdHeader(H(OperationData.NginxOperationId))
            .WithOperationTypeHeader(H(OperationData.OperationTypeHeader))
            .WithStartTimeHeader(H(OperationData.StartTimeHeader))
            .WithCustomerIdHeader(H(CustomerData.CustomerIdHeader))
            .WithTenantIdHeader(H(CustomerData.TenantIdHeader))
            .WithUserIdHeader(H(CustomerData.UserIdHeader))
            .WithUserIdGlobalHeader(H(CustomerData.GlobalUserIdHeader))
            .WithSessionKeyHeader(H(CustomerData.SessionKeyHeader));

        // The parent's id becomes the receiver's ParentId, and the root id and operation type pass
        // through unchanged.
        Assert.Equal(("evt7", "root1", "copy"), (received.Operation.ParentId, received.Operation.RootId, received.Operation.OperationType));
        Assert.Equal((parent.Operation.StartTime, parent.Operation.TimeOut), (received.Operation.StartTime, received.Operation.TimeOut));
        Assert.Equal(("cust", "ten", "u1", "g1"), (received.Customer.CustomerId, received.Customer.TenantId, received.Customer.UserId, received.Customer.GlobalUserId));
        Assert.Equal(parent.Customer.SessionKey, received.Customer.SessionKey);
        Assert.Equal(44, received.Customer.SessionKey.Length);
        // The raw session value never appears in the serialized event, and the received SessionKey
        // equals the parent's.
        Assert.DoesNotContain("secret", Newtonsoft.Json.JsonConvert.SerializeObject(received));
    }

    [Fact]
    public void HeaderRules()
    {
        // Without an operation only the id goes out, and the receiver takes it as parent and root;
        // the event's own timestamp stands in for the start time.
        var bare = new StructuredEvent { Id = "p" };
        var request = new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1/").SetRequestHeaders(bare);
        Assert.Equal("p", request.Headers.GetValues(OperationData.NginxOperationId).Single());
        Assert.False(request.Headers.Contains(OperationData.OperationTypeHeader));
        Assert.False(request.Headers.Contains(CustomerData.CustomerIdHeader));
        StructuredEvent ev = new StructuredEvent().WithOperationIdHeader("p").WithStartTimeHeader(request.Headers.GetValues(OperationData.StartTimeHeader).Single());
        Assert.Equal(("p", "p", bare.Timestamp), (ev.Operation.ParentId, ev.Operation.RootId, ev.Operation.StartTime));
        Assert.Null(ev.Operation.TimeOut);

        // The first operation id wins; empty or unparsable headers change nothing.
        ev.WithOperationIdHeader("other;x").WithStartTimeHeader("yesterday").WithCustomerIdHeader("").WithCorrelationIdHeader(null);
        Assert.Equal(("p", bare.Timestamp), (ev.Operation.ParentId, ev.Operation.StartTime));
        Assert.Null(ev.Customer);
        Assert.Null(ev.Correlations);
        // An empty middle segment gives a null Type.
        CorrelationData correlation = ev.WithCorrelationIdHeader(new[] { "c1;;src" }).Correlations.Single();
        Assert.Equal(("c1", (string)null, "src"), (correlation.Id, correlation.Type, correlation.Source));
        // A null event leaves the request unchanged and returns the same object.
        Assert.Same(request, request.SetRequestHeaders(null));
        // A ";true" suffix on the operation type sets IsUserWaiting.
        Assert.True(ev.WithOperationTypeHeader("copy;true").Operation.IsUserWaiting);
    }

    [Fact]
    public void CallWrapperEndEventCarriesNameParentAndSizes()
    {
        StructuredEvent parent = Parent();
        var request = new HttpRequestMessage(HttpMethod.Post, "docs/1?v=2") { Content = new StringContent("hello") };
        // The wrapper is given a base URI, which supplies host and scheme for the relative request
        // URI.
        using (StructuredLoggingCallWrapper wrapper = request.WrapHttpRequest(parent, new Uri("https://localhost:8443/")))
        {
            wrapper.EndEvent.SetResponseHeaders(new HttpResponseMessage(HttpStatusCode.Created) { Content = new ByteArrayContent(new byte[7]) });
            wrapper.EmitEndEvent();
        }

        StructuredEvent end = Assert.Single(logger.Events);
        Assert.Equal(("http", StructuredEventActionType.End, StructuredEventLevel.Info), (end.EventName, end.Action, end.Level));
        // Verb and path come from the request, host and scheme from the base URI, and the status
        // code from the response.
        Assert.Equal(("POST", "docs/1?v=2", "localhost:8443", "https", 201), (end.Http.Verb, end.Http.Path, end.Http.Host, end.Http.Scheme, end.Http.ResponseCode));
        // The request size is the 5 bytes of "hello", and the response size is the 7-byte body.
        Assert.Equal((5L, 7L), (end.Diagnostics.RequestSize, end.Diagnostics.ResponseSize));
        Assert.True(end.Diagnostics.DurationMs >= 0);
        Assert.Equal(("evt7", "root1"), (end.Operation.ParentId, end.Operation.RootId));
        // The request header carries the parent's id and root id, joined by ';'.
        Assert.Equal("evt7;root1", request.Headers.GetValues(OperationData.NginxOperationId).Single());
    }

    [Fact]
    public async Task HttpClientWithStructuredLoggerLogsEachRequest()
    {
        // Binding to port 0 gets a free port from the OS; the listener is stopped so HttpListener
        // can use that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        var seen = new List<string>();
        // The server handles exactly two requests, recording each one's operation id header: it
        // answers the first with 13 bytes and 200, the second with 3 bytes and 404.
        Task serve = Task.Run(async () =>
        {
            for (int i = 0; i < 2; i++)
            {
                HttpListenerContext ctx = await server.GetContextAsync();
                seen.Add(ctx.Request.Headers[OperationData.NginxOperationId]);
                byte[] body = new byte[i == 0 ? 13 : 3];
                ctx.Response.StatusCode = i == 0 ? 200 : 404;
                ctx.Response.ContentLength64 = body.Length;
                ctx.Response.OutputStream.Write(body);
                ctx.Response.Close();
            }
        });

        using var client = new HttpClientWithStructuredLogger { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
        client.PushParentEvent(new StructuredEvent { Id = "parent" });
        (await client.PostAsync("up", new ByteArrayContent(new byte[10]))).Dispose();
        (await client.GetAsync("down")).Dispose();
        await serve;
        server.Stop();
        // The third request fails because the server has stopped, yet it is still logged, with a
        // null response code.
        await Assert.ThrowsAsync<HttpRequestException>(() => client.GetAsync("gone"));

        // AutoPop: only the first request carries the parent.
        Assert.Equal(new[] { "parent", null }, seen);
        Assert.Equal(3, logger.Events.Count);
        Assert.All(logger.Events, e => Assert.Equal(("http", StructuredEventActionType.End, $"127.0.0.1:{port}"), (e.EventName, e.Action, e.Http.Host)));
        Assert.Equal(new int?[] { 200, 404, null }, logger.Events.Select(e => e.Http.ResponseCode));
        Assert.Equal(("parent", 10L, 13L), (logger.Events[0].Operation.ParentId, logger.Events[0].Diagnostics.RequestSize, logger.Events[0].Diagnostics.ResponseSize));
        // The GET has no content, so its RequestSize is null.
        Assert.Equal((null, 3L), (logger.Events[1].Diagnostics.RequestSize, logger.Events[1].Diagnostics.ResponseSize));
        // Without a parent, the second request's event has no operation data.
        Assert.Null(logger.Events[1].Operation);
        Assert.NotNull(logger.Events[2].Diagnostics.DurationMs);
    }
}
