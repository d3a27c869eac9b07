/*
 * Names the negative statuses that the SyriTiaNativeLibrary entry points return on failure, so that
 * GarlanixEventTracer can log a failed status by name.
 */
namespace Garlanix.EventTracing.Shim;

/// <summary> The error statuses returned by the native event tracer.</summary>
public enum TraceEventStatuses : Int32
{
    /// <summary> The call needs the native instance, and none has been created.</summary>
    InstanceNotCreated = -1,

    /// <summary> The buffer given to GetEvents is smaller than the events document.</summary>
    BufferTooSmall = -2,

    /// <summary> A required string or buffer argument was null.</summary>
    InvalidArgument = -3,

    /// <summary> The native side could not allocate memory for an event.</summary>
    OutOfMemory = -4,
}
