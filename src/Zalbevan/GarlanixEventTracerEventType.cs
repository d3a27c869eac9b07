/*
 * The event categories that GarlanixEventTracer.AddEvent passes to the native tracer as their raw
 * Int32 numbers, as listed by the doc comment of EventTracing.AddEventWithAttributes.
 */
namespace Zalbevan;

/// <summary> The event grouping of a traced event.</summary>
public enum GarlanixEventTracerEventType : Int32
{
    /// <summary> Lifecycle event category.</summary>
    Lifecycle = 1,

    /// <summary> Device event category.</summary>
    Device = 2,

    /// <summary> Action event category.</summary>
    Action = 3,

    /// <summary> Generic event category.</summary>
    Generic = 4,

    /// <summary> Garlanix Sync event category.</summary>
    GarlanixSync = 5,

    /// <summary> Garlanix Flow event category.</summary>
    GarlanixFlow = 6,
}
