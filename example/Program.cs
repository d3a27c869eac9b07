/*
 * Example: opens a GarlanixEventTracer on a log root with tracing and log writing on, adds each
 * event name given on the command line and one event with attributes, prints the saved events,
 * then clears them and ends the tracer.
 */
using System.Diagnostics;
using Garlanix.EventTracing.Shim;
using Zalbevan;

if (args.Length == 0)
{
    Console.WriteLine("usage: dotnet run --project example -- <log root> <event name>...");
    return 1;
}

Trace.Listeners.Add(new ConsoleTraceListener());

using var tracer = new GarlanixEventTracer(args[0]);
tracer.EnableTracing(true, true);

for (var position = 1; position < args.Length; position++)
{
    tracer.AddEvent(args[position], GarlanixEventTracerEventType.Generic, (GarlanixEventTracerEventId)position);
}

var attributes = new Dictionary<String, String> { ["names"] = (args.Length - 1).ToString() };
EventTracing.AddEventWithAttributes("ExampleDone", (Int32)GarlanixEventTracerEventType.Generic, args.Length, attributes);

if (tracer.TryGetEvents(out var events))
{
    Console.WriteLine(events);
}

tracer.ClearEvents();
return 0;
