using System;
using Newtonsoft.Json;
using Obnevio.StructuredLogger;

// The library leaves the logger to its caller: this one runs the configured filters (event id,
// correlations, resources) and prints each event as one JSON line.
class ConsoleLogger : IStructuredLogger
{
    public StructuredLoggingConfiguration Configuration { get; } = new StructuredLoggingConfiguration();

    public void WriteStructuredEvent(StructuredEvent structuredEvent)
    {
        Configuration.LogFilters.ForEach(f => f.FilterEvent(structuredEvent));
        Console.WriteLine(JsonConvert.SerializeObject(structuredEvent, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
    }

    public void Dispose() { }
}

static class Program
{
    static void Main()
    {
        StructuredLogging.DefaultLogger = new ConsoleLogger();

        StructuredEvent request = new object().BeginEvent("RetrieveEntry", StructuredEventLevel.Info, StructuredEventActionType.Begin)
            .WithMessage("Retrieving entry")
            .AddResource("42", "document")
            .EmitEvent();

        request.BeginEvent("RetrieveEntry", StructuredEventLevel.Info, StructuredEventActionType.End)
            .WithParentEvent(request)
            .SetDuration(DateTime.UtcNow - request.Timestamp)
            .EmitEvent();
    }
}
