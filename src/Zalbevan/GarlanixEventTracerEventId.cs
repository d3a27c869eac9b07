/*
 * The event identifier that GarlanixEventTracer.AddEvent passes to the native tracer as its raw
 * Int32 number. No identifier is named here: callers cast their numeric id, with the event id in
 * the low 16 bits and the product id in the high 16 bits.
 */
namespace Zalbevan;

/// <summary> The identifier of a traced event.</summary>
public enum GarlanixEventTracerEventId : Int32
{
}
